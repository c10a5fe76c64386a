using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using SmartPower.Shared.Interoperability;

namespace SmartPower.Shared.Settings
{
    internal class DiskLicenseKeyProvider : ILicenseKeyProvider
    {
        public string GetLicenseKey()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"SmartPower\License.lic");

            string licenseKey = null;
            if (File.Exists(path))
            {
                try
                {
                    licenseKey = File.ReadAllText(path);
                    licenseKey = licenseKey.Replace(Environment.NewLine, "");
                }
                catch
                {
                }
            }
            return licenseKey;
        }
    }

    internal class RegistryLicenseKeyProvider : ILicenseKeyProvider
    {
        public string GetLicenseKey()
        {
            string licenseKey = null;
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(@"Software\Policies\Quaroria Software\SmartPower");
            if (registryKey != null)
            {
                object value = registryKey.GetValue("LicenseKey");
                if (value != null && registryKey.GetValueKind("LicenseKey") == RegistryValueKind.String)
                {
                    licenseKey = (string)value;
                }
            }
            return licenseKey;
        }
    }

    public class UserLicense
    {
        public LicenseType LicenseType { get; private set; }
        public string Name { get; private set; }
        public string Email { get; private set; }
        public string RestrictToDomain { get; private set; }
        public string RestrictToPC { get; private set; }
        public int MaximumInstalls { get; private set; }
        public DateTime? TrialStartDate { get; private set; }
        public bool IsValid { get; private set; }

        public UserLicense()
        {
            RefreshLicense();
        }

        public UserLicense(string encodedLicense)
        {
            LoadLicense(encodedLicense);
        }

        private void RefreshLicense()
        {
            string license = null;

            ILicenseKeyProvider[] licenseKeyProviders = new ILicenseKeyProvider[] {
                new RegistryLicenseKeyProvider(),
                new DiskLicenseKeyProvider()
            };

            foreach (ILicenseKeyProvider licenseKeyProvider in licenseKeyProviders)
            {
                license = licenseKeyProvider.GetLicenseKey();
                if (license != null) break;
            }

            this.LoadLicense(license);
        }

        private void LoadLicense(string encodedLicense)
        {
            this.SetDefaults();

            if (!string.IsNullOrEmpty(encodedLicense))
            {
                try
                {
                    string licenseDetail;
                    if (ValidateLicense(encodedLicense, out licenseDetail))
                    {
                        string[] techSpecs = licenseDetail.Split(new char[] { '|' });

                        // decode license type
                        if (techSpecs[0] == "CommercialFull") this.LicenseType = LicenseType.CommercialFull;
                        else if (techSpecs[0] == "CommercialLimited") this.LicenseType = LicenseType.CommercialLimited;
                        else throw new Exception("Invalid license file.");

                        this.Name = techSpecs[1];
                        this.Email = techSpecs[2];

                        // decode license specific technical specifications
                        if (this.LicenseType == LicenseType.CommercialFull)
                        {
                            this.MaximumInstalls = int.Parse(techSpecs[3]);

                            // perform algorithm field checks
                            this.IsValid = true;
                        }
                        else if (this.LicenseType == LicenseType.CommercialLimited)
                        {
                            //Parse the domain out of FQDN characters
                            if (techSpecs[3].Contains("."))
                                RestrictToDomain = techSpecs[3].Substring(0, techSpecs[3].IndexOf("."));
                            else
                                RestrictToDomain = techSpecs[3];

                            this.RestrictToPC = techSpecs[4];

                            // perform algorithm field checks
                            this.IsValid = Environment.MachineName.Equals(this.RestrictToPC, StringComparison.CurrentCultureIgnoreCase) && (Interop.GetJoinedDomainName().Equals(RestrictToDomain, StringComparison.CurrentCultureIgnoreCase));
                        }
                    }
                    else
                    {
                        this.SetDefaults();
                    }
                }
                catch (Exception)
                {
                    this.SetDefaults();
                }
            }
            else if (Interop.GetJoinedDomainName() != "")
            {
                this.LicenseType = LicenseType.CommercialTrial;

                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Quaroria Software\SmartPower"))
                    {
                        ASCIIEncoding myEncoding = new ASCIIEncoding();

                        if (key == null || key.GetValue("MachineID") == null)
                        {
                            this.TrialStartDate = DateTime.Today;
                            this.SetTrialStartDateInRegistry();
                        }
                        else
                        {
                            string s = (string)key.GetValue("MachineID") + "==";
                            DateTime trialStartDate;
                            if (DateTime.TryParse(myEncoding.GetString(Convert.FromBase64String(s)), out trialStartDate))
                            {
                                this.TrialStartDate = trialStartDate;
                            }
                            else
                            {
                                this.TrialStartDate = DateTime.Today;
                                this.SetTrialStartDateInRegistry();
                            }
                        }
                    }

                    this.IsValid = this.TrialStartDate.Value <= DateTime.Now && DateTime.Now.Subtract(this.TrialStartDate.Value).TotalDays < 30;
                }
                catch (Exception)
                {
                    this.TrialStartDate = DateTime.Now;
                    this.IsValid = true;
                }
            }
            else
            {
                this.LicenseType = LicenseType.Free;
                this.IsValid = true;
            }
        }

        private void SetTrialStartDateInRegistry()
        {
            ASCIIEncoding myEncoding = new ASCIIEncoding();
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Quaroria Software\SmartPower"))
                {
                    key.SetValue("MachineID", Convert.ToBase64String(myEncoding.GetBytes(this.TrialStartDate.Value.ToString("yyyy-MM-dd HH:mm"))).Substring(0, 22));
                }
            }
            catch (Exception)
            {
            }
        }

        private static bool ValidateLicense(string encodedLicense, out string licenseDetail)
        {
            try
            {
                ASCIIEncoding myEncoding = new ASCIIEncoding();

                // remove line breaks (e.g. may occur in license file on ends of line)
                encodedLicense = encodedLicense.Replace(Environment.NewLine, "");

                // decode license
                byte[] liceBin = Convert.FromBase64String(encodedLicense);
                string liceStr = myEncoding.GetString(liceBin);
                string techSpecsStr = liceStr.Substring(0, liceStr.LastIndexOf('|'));
                string signatureStr = liceStr.Substring(liceStr.LastIndexOf('|') + 1);
                byte[] signatureBin = Convert.FromBase64String(signatureStr);

                // public key for integrity validation (DO NOT EDIT)
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024);
                rsa.FromXmlString("<RSAKeyValue><Modulus>wJ9tKSPbEISIhbKaHvk3GpX1P6lPRsJwWhFeMBJmjcCup1l17/Zyjc4yhMlLZjL+JS5bdy3IBfQKujaaHkO6pIinTxJTzaXnN0gDjxhdXuDYjS0glzPrs9M5La5cJyiNJKjM4y+CE04uBL5OoWZq7yCXMX4BzRWEo4h2CLXHAW8=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
                bool valid = rsa.VerifyData(myEncoding.GetBytes(techSpecsStr), new SHA1CryptoServiceProvider(), signatureBin);

                // work with results
                if (valid)
                {
                    licenseDetail = techSpecsStr;
                    return true;
                }
                else
                {
                    licenseDetail = "";
                    return false;
                }
            }
            catch (Exception)
            {
                licenseDetail = "";
                return false;
            }
        }

        public static bool InstallLicense(string encodedLicense)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"SmartPower\License.lic");

            try
            {
                File.WriteAllText(path, encodedLicense);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool DeleteLicense()
        {
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"SmartPower\License.lic");

                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                this.RefreshLicense();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public string FriendlyLicenseType
        {
            get
            {
                switch (this.LicenseType)
                {
                    case LicenseType.Free:
                        return "Free for personal use";
                    case LicenseType.CommercialFull:
                        return "Commercial (" + this.MaximumInstalls + (this.MaximumInstalls > 1 ? " computers)" : " computer)");
                    case LicenseType.CommercialLimited:
                        return "Restricted commercial – for personal use only";
                    case LicenseType.CommercialTrial:
                        int daysRunning = (int)Math.Ceiling(DateTime.Now.Subtract(this.TrialStartDate.Value).TotalDays);
                        return "Commercial trial (Day " + daysRunning + " of 30)";
                    case LicenseType.Unknown:
                        return "Unknown or invalid";
                    default:
                        throw new InvalidOperationException("Unsupported license type.");
                }
            }
        }

        private void SetDefaults()
        {
            this.LicenseType = LicenseType.Unknown;
            this.Name = this.Email = this.RestrictToDomain = this.RestrictToPC = "N/A";
            this.MaximumInstalls = 1;
            this.TrialStartDate = null;
            this.IsValid = false;
        }
    }
}
