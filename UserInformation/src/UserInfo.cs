/*
 * Holds one user's print preferences, identity, group memberships and external provider IDs as
 * plain public fields. A pair of methods packs the admin and kiosk flags into an integer bit code
 * and reads them back.
 */
using System.Collections.Generic;

namespace UserInformation
{
    public class externalIDs
    {
        // Provider, id within the provider
        public const string localAD = "LOCAL_AD";
        public const string OIDC = "OIDC";
        public const string EMAIL = "EMAIL";
        public const string GOOGLE = "GOOGLE";

        public string source;
        public string id;
    }

    public class UserInfo
    {
        public enum Permission
        {
            RESOURCE_PRINTER_ACTIVE,
            APP_ADMIN_LOGIN,
        }
        public long version = 0;
        public bool printLater = false;
        public bool askEveryPrint = false;
        public bool showPrintNotification = true;
        public string language = string.Empty;
        public string name = string.Empty;
        public string email = string.Empty;
        public string? Uri = null;
        public bool isAdmin = false;
        public bool isKiosk = false;
        public bool ShowCloseDialog = true;
        public List<string> groups = new List<string>();

        public List<externalIDs> extIDs = new List<externalIDs>();

        /// <summary>
        /// Bit 0 carries isAdmin and bit 1 carries isKiosk, so an admin kiosk user gives 3 and a
        /// kiosk-only user gives 2.
        /// </summary>
        public int GetUserTypeCode()
        {
            int code = 0;
            if (isAdmin)
                code |= (1 << 0);

            if (isKiosk)
                code |= (1 << 1);

            return code;
        }

        /// <summary>
        /// This method only sets flags and never clears them, so a code of 0 leaves earlier true
        /// values as they were. Bits above bit 1 are ignored.
        /// </summary>
        public void SetUserTypeCode(int userType)
        {
            if ((userType & (1 << 0)) != 0)
                isAdmin = true;

            if ((userType & (1 << 1)) != 0)
                isKiosk = true;
        }
    }

    public class UserInfoDetails
    {
        public string language;
        public string name;
    }
}
