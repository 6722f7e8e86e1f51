using System;
using System.ComponentModel;
using System.Windows.Media.Imaging;

namespace AppSharingClasses
{
    public partial class BuddyInfo : INotifyPropertyChanged
    {
        public string Name { get; set; }        // Name of the buddy specified in their profile
        public string XmppJid { get; set; }     // Full Jid of the buddy (includes resource) 
        public string BareJid { get; set; }     // Bare Jid of the buddy (without resource)
        public System.Windows.Media.Imaging.BitmapImage ProfilePic { get; set; }

        public virtual event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(sender, e);
        }
        public static event BuddyEventHandler SharingChanged;

        protected static void OnSharingChanged(object sender, EventArgs e)
        {
            BuddyEventHandler handler = SharingChanged;
            if (handler != null) handler(sender, e);
        }


        public bool IsTemporary { get; set; }
        public string Email { get; set; }
        public BuddyInfo()
        {
            // These flags all start false; each must be set explicitly after a buddy is created.
            IsTemporary = false;
            isAwaitingDirectedPresence = false;
            shouldShowConnectAuthorizationOnProfileLoad = false;
        }

        private BuddyStatus _status;
        public BuddyStatus Status
        {
            get { return _status; }
            set { _status = value;
                OnPropertyChanged(this, new PropertyChangedEventArgs("Status"));
            }
        }
        public bool InvitePending { get; set; }


        private bool _isSharing;
        public bool IsSharing // True if the buddy is sharing with you
        {
            get { return _isSharing; }
            // Every sharing change also raises the static SharingChanged event, so all listeners hear
            // about any buddy's change, with this buddy as the sender.
            set { _isSharing = value; 
                OnPropertyChanged(this,new PropertyChangedEventArgs("IsSharing"));
                OnSharingChanged(this, EventArgs.Empty);
            }
        }

        bool _loadedProfile;
        public bool LoadedProfile
        {
            get { return _loadedProfile; }
            set { _loadedProfile = value;
                OnPropertyChanged(this, new PropertyChangedEventArgs("LoadedProfile"));
            }
        }
        
        public bool isAwaitingDirectedPresence { get; set; }
        public bool shouldShowConnectAuthorizationOnProfileLoad { get; set; }

        public void RaisePropertyChanged(string propName)
        {
            OnPropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
        public bool MatchesBuddy(BuddyInfo buddy)
        {
            // Temporary buddies match on BareJid when one is known, and otherwise fall back to
            // Email. In both paths a null BareJid or Email throws.
            if (IsTemporary)
            {
                // When we do seven degree connect, we actually don't know which kind of resource we will be exchanging with;
                // might be bare, might be resource-appended.
                // We should and do know, however, that it will be the same Email

                if (!BareJid.Equals(""))
                    return BareJid.Equals(buddy.BareJid);
                return Email.Equals(buddy.Email);
            }
            else
                return this.BareJid.Equals(buddy.BareJid);
        }

        public void LoadProfilePic(byte[] buffer) {
            // A null buffer leaves the current picture in place and raises no change notice.
            if (buffer != null)
            {
                ProfilePic = new BitmapImage();
                // OnLoad decodes the whole image during EndInit, so the MemoryStream is no longer
                // needed after that.
                ProfilePic.CacheOption = BitmapCacheOption.OnLoad;
                // IgnoreImageCache stops WPF from reusing a cached image when a new picture is
                // loaded.
                ProfilePic.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                ProfilePic.BeginInit();
                ProfilePic.StreamSource = new System.IO.MemoryStream(buffer);
                ProfilePic.EndInit();
                OnPropertyChanged(this, new PropertyChangedEventArgs("ProfilePic"));
            }
        }
    }
}
