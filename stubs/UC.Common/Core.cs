// Stand-in of the host framework (UC.Common): call direction, contacts and the profiles that a
// profile provider builds from a login.
using System.Threading.Tasks;
using UC.Common.Contacts;

namespace UC.Common
{
    public enum CallDirection
    {
        In,
        Out
    }
}

namespace UC.Common.Contacts
{
    public class ContactInfo
    {
        public ContactInfo()
        {
        }

        public ContactInfo(string tel, string displayName)
        {
            Tel = tel;
            DisplayName = displayName;
        }

        public string Tel { get; set; }
        public string DisplayName { get; set; }
        public InternalContactInfo InternalInfo { get; set; }

        public class InternalContactInfo
        {
            public string Department { get; set; }
        }
    }

    public class Contact
    {
        public Contact(ContactInfo info)
        {
            Info = info;
        }

        public ContactInfo Info { get; }

        public override string ToString() => Info.Tel;
    }
}

namespace UC.Common.Core
{
    public interface IProfileProvider
    {
        string Id { get; }
        Task<UserProfile> GetUserProfile(LoginCredentials credentials);
        Task<DeviceProfile[]> GetDeviceProfiles(LoginCredentials credentials);
    }

    public class LoginCredentials
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Server { get; set; }
        public string ServerOrDefault => string.IsNullOrEmpty(Server) ? Branding.ResStrings.Current.TelepoDefaultUrl : Server;
    }

    public class UserProfile
    {
        public string UserId { get; set; }
        public string Name { get; set; }
        public string Department { get; set; }
        public string InternalTel { get; set; }
        public string ExternalTel { get; set; }
    }

    public enum DeviceClass
    {
        Other
    }

    public class DeviceProfile
    {
        public DeviceProfile(string id)
        {
            Id = id;
        }

        public string Id { get; }
        public string Username { get; set; }
        public string Server { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
        public DeviceClass DeviceClass { get; set; }
        public Device.DeviceType DeviceType { get; set; }
    }
}
