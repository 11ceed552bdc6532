/*
 * Reads and writes the client's string settings in the Windows registry. The constructor opens the
 * per-user settings key for writing, creating it if absent, and then seeds default values into it
 * before anything else reads it. It then opens two machine-wide keys read-only, plus the user's
 * window-metrics key. Port, authentication, image and video getters read from the machine-wide
 * keys and retry opening them if they were missing at construction. The other getters and all
 * setters use the per-user key, except the scroll-width setter, which writes to window metrics.
 * The finalizer closes whatever keys were opened.
 */
using Microsoft.Win32;
using System;

namespace elmeLor
{
#pragma warning disable S1118 // Utility classes should not have public constructors
    internal class UpdateRegistry
    {
        /// <summary>
        /// Writable per-user key. AddRegistryKeys dereferences it without a null check, so it must
        /// be set before that call.
        /// </summary>
        private RegistryKey _clientKey;
        private RegistryKey _regKey;
        private RegistryKey _homeScreenKey;
        private RegistryKey rScrollKey;
        /// <summary>
        /// This subpath is opened under both the current-user and local-machine hives, giving two
        /// different keys.
        /// </summary>
        private string _clientPath = @"Software\ixsaLia Pro Client\Client Home Screen";
        private string _regPath = @"Software\ixsaLia Pro Client";
        private string RegScrollPath = @"Control Panel\Desktop\WindowMetrics";

        /// <summary>
        /// Order matters: the per-user key must exist before AddRegistryKeys seeds it. The
        /// machine-wide keys and window metrics may stay null if absent.
        /// </summary>
        public UpdateRegistry()
        {
            _clientKey =
                Registry.CurrentUser.OpenSubKey(_clientPath, true);
            if (_clientKey == null)
            {
                // CreateSubKey opens the key with write access, so later SetValue calls on it
                // succeed.
                _clientKey = Registry.CurrentUser.CreateSubKey(_clientPath);
            }
            AddRegistryKeys();
            _regKey = Registry.LocalMachine.OpenSubKey(_regPath, false);
            _homeScreenKey = Registry.LocalMachine.OpenSubKey(_clientPath, false);
            rScrollKey =
                Registry.CurrentUser.OpenSubKey(RegScrollPath, true);
        }
        /// <summary>
        /// Runs only when the garbage collector finalizes the object, so the keys stay open until
        /// then.
        /// </summary>
        ~UpdateRegistry()
        {
            if (_clientKey != null)
            {
                _clientKey.Close();
            }
            if (_regKey != null)
            {
                _regKey.Close();
            }
            if (_homeScreenKey != null)
            {
                _homeScreenKey.Close();
            }
            if (rScrollKey != null)
            {
                rScrollKey.Close();
            }
        }
        /// <summary>
        /// Returns null when the machine key cannot be opened. If the key exists but "Port Number"
        /// is missing, the cast also yields null. A non-string value such as a DWORD throws
        /// InvalidCastException.
        /// </summary>
        public string GetPortNumber()
        {

            string _svalue = String.Empty;
            if (_regKey == null)
            {
                // The parameterless-access overload opens read-only, matching the constructor, and
                // retries each call while the key is still absent.
                _regKey = Registry.LocalMachine.OpenSubKey(_regPath);
            }

            if (_regKey != null)
            {
                _svalue = (string)_regKey.GetValue("Port Number");
                return _svalue;
            }

            return null;
        }
        /// <summary>
        /// Same lazy-open and null rules as GetPortNumber, reading "AuthenticationID".
        /// </summary>
        public string GetAuthenticationID()
        {

            string _svalue = String.Empty;
            if (_regKey == null)
            {
                _regKey = Registry.LocalMachine.OpenSubKey(_regPath);
            }

            if (_regKey != null)
            {
                _svalue = (string)_regKey.GetValue("AuthenticationID");
                return _svalue;
            }

            return null;
        }

        /// <summary>
        /// Reads from the machine-wide copy of the home-screen path, not the per-user key with the
        /// same subpath.
        /// </summary>
        public string GetImagePath()
        {

            string _svalue = String.Empty;
            if (_homeScreenKey == null)
            {
                _homeScreenKey = Registry.LocalMachine.OpenSubKey(_clientPath);
            }

            if (_homeScreenKey != null)
            {
                _svalue = (string)_homeScreenKey.GetValue("Image-Path");
                return _svalue;
            }

            return null;
        }

        /// <summary>
        /// Same lazy-open pattern as GetImagePath, reading "Video-Path".
        /// </summary>
        public string GetVideoPath()
        {

            string _svalue = String.Empty;
            if (_homeScreenKey == null)
            {
                _homeScreenKey = Registry.LocalMachine.OpenSubKey(_clientPath);
            }

            if (_homeScreenKey != null)
            {
                _svalue = (string)_homeScreenKey.GetValue("Video-Path");
                return _svalue;
            }

            return null;
        }


        /// <summary>
        /// Returns String.Empty only when the per-user key is null. A missing value returns null,
        /// so callers should handle both.
        /// </summary>
        public string GetDisplayHomeScreen()
        {
            string _svalue = String.Empty;

            if (_clientKey != null)
            {
                _svalue = (string)_clientKey.GetValue("Display-HomeScreen");
            }

            return _svalue;
        }

        public string GetDedicatedOption()
        {
            string _svalue = String.Empty;

            if (_clientKey != null)
            {
                _svalue = (string)_clientKey.GetValue("DedicatedClient");
            }

            return _svalue;
        }

        public string GetHomeScreenMinimizeOption()
        {
            string _svalue = String.Empty;

            if (_clientKey != null)
            {
                _svalue = (string)_clientKey.GetValue("Minimize-HomeScreen");
            }

            return _svalue;
        }
        /// <summary>
        /// This and the following setters silently do nothing when the key is null. Passing a
        /// string stores the value as REG_SZ.
        /// </summary>
        public void SetDisplayType(string displayType)
        {
            if (_clientKey != null)
            {
                _clientKey.SetValue("Display-Type", displayType);
            }
        }

        public void SetTimeSpan(string timeSpan)
        {
            if (_clientKey != null)
            {
                _clientKey.SetValue("TimeSpan", timeSpan);
            }
        }

        public void SetPassword(string password)
        {
            if (_clientKey != null)
            {
                _clientKey.SetValue("Password", password);
            }
        }

        public void SetVideoBarDisplay(string videoBar)
        {

            if (_clientKey != null)
            {
                _clientKey.SetValue("Display-Video-Bar", videoBar);
            }
        }

        public void SetScrollBarOption(string scrollBarOption)
        {

            if (_clientKey != null)
            {
                _clientKey.SetValue("ScrollBarOption", scrollBarOption);
            }
        }

        /// <summary>
        /// Targets the user's system window-metrics key rather than the client key. It is a no-op
        /// if that key could not be opened writable.
        /// </summary>
        public void SetScrollBarWidth(string scrollBarWidth)
        {
            if (rScrollKey != null)
            {
               
                rScrollKey.SetValue("ScrollWidth", scrollBarWidth);
            }
        }

        /// <summary>
        /// Fills in only values that are missing or empty, and keeps existing values. For example,
        /// an absent "Display-Type" becomes "2", while a stored "0" is left alone. An existing
        /// non-string value would make the cast throw.
        /// </summary>
        private void AddRegistryKeys()
        {
            string _svalue = (string)_clientKey.GetValue("Display-Type", "");
            if (_svalue.Equals(""))
            {
                _clientKey.SetValue("Display-Type",
                                "2");
            }

           
            // With no stored password, it stores the Base64 of the SHA-256 digest of a built-in
            // default. The 32-byte digest encodes to 44 characters.
            string password = (string)_clientKey.GetValue("Password", "");
            if (password.Equals(""))
            {
                System.Security.Cryptography.HashAlgorithm sha256 =
                    System.Security.Cryptography.SHA256.Create();

                string encodePwd =
                    Convert.ToBase64String(
                    sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes("pdocsigner")));
                sha256.Dispose();
                _clientKey.SetValue("Password",
                                encodePwd);
            }

            
            _svalue = (string)_clientKey.GetValue("TimeSpan", "");
                if (_svalue.Equals(""))
                {
                    _clientKey.SetValue("TimeSpan",
                                    "5000");
                }

                _svalue = (string)_clientKey.GetValue("Display-Video-Bar", "");
                if (_svalue.Equals(""))
                {
                    _clientKey.SetValue("Display-Video-Bar",
                                    "1");
                }

                _svalue = (string)_clientKey.GetValue("ScrollBarOption", "");
                if (_svalue.Equals(""))
                {
                    _clientKey.SetValue("ScrollBarOption",
                                    "2");
                }

                // Seeded here only; no getter or setter in this class touches "PasswordRequired".
                _svalue = (string)_clientKey.GetValue("PasswordRequired", "");
                if (_svalue.Equals(""))
                {
                    _clientKey.SetValue("PasswordRequired",
                                    "0");
                }

        }

    }
#pragma warning restore S1118
}
