namespace Mischief
{
    /// <summary>
    /// Holds the delegates of the voice conference's user events.
    /// </summary>
    public class VoiceStream
    {
        /// <summary>
        /// One user's name, for VCUserJoin and VCUserLeave.
        /// </summary>
        public delegate void VCEventHandler3(string name);

        /// <summary>
        /// The users' names, for VCUserList.
        /// </summary>
        public delegate void VCEventHandler4(string[] users);
    }
}
