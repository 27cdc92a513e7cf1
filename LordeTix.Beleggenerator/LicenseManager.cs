/*
 * Lazily created single instance that caches a license check result and repeats the check once the
 * cached result is more than an hour old. Callers use the static CheckLicense; every read of
 * IsLicensed goes through Init.
 */
using System;

namespace LordeTix.Beleggenerator
{
    internal class LicenseManager
    {
        private bool _isLicenseLoaded;
        private bool _isLicensed;
        private DateTime _lastCheck;

        public bool IsLicensed
        {
            get
            {
                Init();
                return _isLicensed;
            }
        }
        private static LicenseManager _licInst;
        private LicenseManager()
        {
        }

        /// <summary>
        /// Example: a check at minute 0 serves a read at minute 59 from the cache, while a read at
        /// minute 61 calls CheckLic again and resets the timestamp.
        /// </summary>
        private bool Init()
        {
            if (_isLicenseLoaded)
            {
                if ((DateTime.Now - _lastCheck).TotalHours <= 1)
                {
                    return true;
                }
            }
            _isLicensed = CheckLic();
            _isLicenseLoaded = true;
            _lastCheck = DateTime.Now;
            return true;
        }

        private bool CheckLic()
        {
            return true;
        }

        private static LicenseManager Instance
        {
            get
            {
                if (_licInst == null)
                {
                    _licInst = new LicenseManager();
                    _licInst.Init();
                }
                return _licInst;
            }
        }
        
        public static bool CheckLicense { get { return Instance.IsLicensed; } }
    }
}
