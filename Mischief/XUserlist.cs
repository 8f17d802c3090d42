/*
 * Keeps two lookup tables of conference users, built from packets that a TCPVoiceClass passes to
 * its UserList, UserJoin and UserLeave events. A list packet replaces both tables, a join packet
 * adds to them, and a leave packet removes the entry whose address sits in bytes 76 to 79. Names
 * are found in the ASCII text by a regular expression, and each name's four address bytes are read
 * from six bytes before it. After each change the matching VCUserList, VCUserJoin or VCUserLeave
 * event is raised; Dispose raises a leave for each remaining user, then drops the tables and
 * handlers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;

namespace Mischief
{
    /// <summary>
    /// Manages the Userlist.
    /// By adding TCP events, then the Userlist is automatically updated.
    /// Call the Dispose upon exiting the GC
    /// </summary>
    public class XUserlist : IDisposable
    {
        /// <summary>
        /// Maps an address key such as "10-0-0-5" to a user name; NameValueCollection.Add with an
        /// existing key appends the value, comma-separated, instead of replacing it.
        /// </summary>
        public NameValueCollection userlist;
        /// <summary>
        /// The reverse table, mapping a user name to its "a-b-c-d" address key.
        /// </summary>
        public NameValueCollection revuserlist;

        /// <summary>
        /// Event for any incoming users
        /// </summary>
        VoiceStream.VCEventHandler3 VCUserJoinHandler;
        public event VoiceStream.VCEventHandler3 VCUserJoin
        {
            // Synchronized makes each add and remove run under a lock on this instance, so
            // concurrent subscribers do not lose each other's handlers.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                VCUserJoinHandler += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                VCUserJoinHandler -= value;
            }
        }

        /// <summary>
        /// Packs userlist up to send back to the User
        /// </summary>
        VoiceStream.VCEventHandler4 VCUserListHandler;
        public event VoiceStream.VCEventHandler4 VCUserList
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                VCUserListHandler += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {

                VCUserListHandler -= value;
            }
        }

        /// <summary>
        /// Event for anyone who left the voice conference
        /// </summary>
        VoiceStream.VCEventHandler3 VCUserLeaveHandler;
        public event VoiceStream.VCEventHandler3 VCUserLeave
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                VCUserLeaveHandler += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                VCUserLeaveHandler -= value;
            }
        }

        /// <summary>
        /// Automatically updates the userlist whenever theres a change in any userlist.
        /// </summary>
        /// <param name="TCP">Voice Client Class</param>
        public XUserlist(TCPAdaptedSocket.TCPVoiceClass TCP)
        {
            // Both tables are created before subscribing so the first join or leave packet finds
            // non-null collections.
            revuserlist = new NameValueCollection();
            userlist = new NameValueCollection();
            //Add events...
            TCP.UserLeave += new TCPAdaptedSocket.TCPVoiceClass.TCPEvent(TCP_UserLeave);
            TCP.UserJoin += new TCPAdaptedSocket.TCPVoiceClass.TCPEvent(TCP_UserJoin);
            TCP.UserList += new TCPAdaptedSocket.TCPVoiceClass.TCPEvent(TCP_UserList);            
        }

        /// <summary>
        /// Builds one table from a packet, keyed by address when reverse is false and by name when
        /// it is true.
        /// </summary>
        private NameValueCollection parseListners(Byte[] data, bool reverse)
        {
            // ASCII decoding gives one character per byte, so a character index in sData is also
            // the byte index in data.
            string sData = System.Text.Encoding.ASCII.GetString(data);
            ArrayList listners = Regex(sData);
            NameValueCollection userlist = new System.Collections.Specialized.NameValueCollection();
            int next = 0;

            for (int i = 0; i < listners.Count; i++)
            {
                byte[] dataIP = new byte[4];

                // The four address bytes sit six bytes before the name, looked for from where the
                // previous name ended, so a name inside an earlier one finds its own entry.
                int locate = sData.IndexOf(listners[i].ToString(), next) - 6;
                // A name not found gives -1 - 6 = -7 and is skipped, as is one whose address would
                // start before the packet.
                if (locate < 0 || locate + dataIP.Length > data.Length)
                    continue;
                // For example, a name of length 5 found at index 20 reads address bytes 14 to 17
                // and moves the next search to 25.
                next = locate + 6 + listners[i].ToString().Length;
                dataIP[0] = data[locate++];
                dataIP[1] = data[locate++];
                dataIP[2] = data[locate++];
                dataIP[3] = data[locate++];

                // Entries whose first three address bytes are all zero are left out of the table.
                if (dataIP[0] != 0 || dataIP[1] != 0 || dataIP[2] != 0)//something wrong with the packet
                {
                    if (!reverse)
                        userlist.Add(Convert.ToString(dataIP[0]) + "-" + Convert.ToString(dataIP[1])
                            + "-" + Convert.ToString(dataIP[2]) + "-" + Convert.ToString(dataIP[3]), listners[i].ToString());
                    else//reverse userlist
                        userlist.Add(listners[i].ToString(), Convert.ToString(dataIP[0]) + "-" + Convert.ToString(dataIP[1])
                            + "-" + Convert.ToString(dataIP[2]) + "-" + Convert.ToString(dataIP[3]));
                }


            }
            return userlist;
        }
        private ArrayList Regex(string data)
        {
            ArrayList list = new ArrayList();

            //Gets the username.
            System.Text.RegularExpressions.Regex usernameRegex = new
                System.Text.RegularExpressions.Regex(@"(?:((?<=[\\*])[\s,\.,\-,\@]+)\@\0|((?>=" +
                (char)18 + @")*[\w,\.,\-,\@]+\@\0))");

            System.Text.RegularExpressions.MatchCollection collection =
                usernameRegex.Matches(data);

            for (int i = 0; i < collection.Count; i++)
            {
                // Every match ends with '@' and a NUL character, so the last two characters are
                // trimmed to leave the bare name.
                list.Add(collection[i].Value.Substring(0, collection[i].Length - 2));
            }
            return list;
        }

        private void TCP_UserList(byte[] data)
        {
            //parse it through
            userlist = parseListners(data, false);
            revuserlist = parseListners(data, true);

            // CopyTo copies the values, which in the forward table are the user names.
            string[] users = new string[userlist.Count];
            userlist.CopyTo(users, 0);
            // Raised only when a listener has subscribed.
            if (VCUserListHandler != null)
                VCUserListHandler(users);

        }
        private void TCP_UserLeave(byte[] data)
        {            
            // Packets shorter than 80 bytes cannot hold the address at offsets 76 to 79 and are
            // ignored.
            if (data == null || data.Length < 80)
                return;
            string uip = Convert.ToString(data[76]) + "-" + Convert.ToString(data[77])
                + "-" + Convert.ToString(data[78]) + "-" + Convert.ToString(data[79]);
            // The indexer returns null for an unknown address, so the leave event can carry a null
            // name.
            string uname = userlist[uip];

            userlist.Remove(uip);
            revuserlist.Remove(uname);
            if (VCUserLeaveHandler != null)
                VCUserLeaveHandler(uname);
        }

        private void TCP_UserJoin(byte[] data)
        {
            // A join packet is parsed like a list packet; if no name with a usable address is
            // found, nothing is added or raised.
            NameValueCollection newUser = parseListners(data, false);
            if (newUser.Count == 0)
                return;
            userlist.Add(newUser);//Add the new user
            // The first entry's value is the name passed to join subscribers.
            string name = newUser[0];//get the value           

            // The same packet is parsed a second time to get the name-to-address form for the
            // reverse table.
            newUser = parseListners(data, true);
            revuserlist.Add(newUser);//Add the reverse
            if (VCUserJoinHandler != null)
                VCUserJoinHandler(name);
        }
        public void Dispose()
        {
            // Each remaining user is announced as leaving before the tables are cleared;
            // userlist[i] yields the name stored at that position.
            for (int i = 0; i < userlist.Count; i++)
            {
                if (VCUserLeaveHandler != null)
                    VCUserLeaveHandler(userlist[i]);
            }
            userlist.Clear();
            // The tables become null here, so any later use of userlist or revuserlist on this
            // instance throws.
            userlist = null;
            revuserlist.Clear();
            revuserlist = null;
            //then clear
            VCUserJoinHandler = null;
            VCUserLeaveHandler = null;
            VCUserListHandler = null;
        }
    }
}
