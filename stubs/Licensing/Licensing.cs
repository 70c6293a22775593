// Stand-in for the maker's licensing library, which no package registry serves. It ALWAYS REFUSES:
// Check answers not licensed and not allowed (a stand-in grants no trial), Install rejects every key,
// and the gate refuses. No key, setting, environment variable or date makes it pass.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Obrenix.Licensing
{
    /// <summary>
    /// ProductLicense answers with fixed refusals, carrying a machine id made from the first 8
    /// bytes of a SHA-256 of /etc/machine-id (or the host name) as 16 hex characters. LicenseGate
    /// asks it once, keeps that verdict under a lock and returns its message as the refusal until
    /// Invalidate clears it for the next IsAllowed call.
    /// </summary>
    public enum Products
    {
        VsMcp,
    }

    public enum ProductLicenseState
    {
        NotLicensed,
        Licensed,
    }

    public sealed class ProductLicenseStatus
    {
        public bool Allowed { get; set; }
        public string Message { get; set; }
        public ProductLicenseState State { get; set; }
        public string MachineId { get; set; }
        public bool Commercial { get; set; }
        public string DomainName { get; set; }
        public int? KeyDaysLeft { get; set; }
        public string BuyUrl { get; set; }
    }

    public sealed class LicenseInstallResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
    }

    public sealed class ProductLicense
    {
        private readonly Products _product;

        public ProductLicense(Products product)
        {
            _product = product;
        }

        public ProductLicenseStatus Check(bool refresh)
        {
            return new ProductLicenseStatus
            {
                Allowed = false,
                State = ProductLicenseState.NotLicensed,
                Message = _product + " is not licensed on this machine (licence stand-in: no trial, no key is accepted).",
                MachineId = ReadMachineId(),
                BuyUrl = "(none: this build carries the licence stand-in)",
            };
        }

        public LicenseInstallResult Install(string key)
        {
            return new LicenseInstallResult
            {
                Ok = false,
                Message = string.IsNullOrWhiteSpace(key)
                    ? "No licence key given."
                    : "Licence key rejected: the licence stand-in accepts no key.",
            };
        }

        /// <summary>This machine's id, hashed: /etc/machine-id where it exists, else the host name.</summary>
        private static string ReadMachineId()
        {
            string raw = Environment.MachineName;
            try
            {
                if (File.Exists("/etc/machine-id")) raw = File.ReadAllText("/etc/machine-id").Trim();
            }
            catch (Exception)
            {
            }
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
            return Convert.ToHexString(hash, 0, 8);
        }
    }

    public sealed class LicenseGate
    {
        private readonly ProductLicense _license;
        private readonly object _lock = new object();
        private ProductLicenseStatus _verdict;

        public LicenseGate(ProductLicense license)
        {
            _license = license;
        }

        public bool IsAllowed(out string refusal)
        {
            ProductLicenseStatus verdict;
            lock (_lock)
                verdict = _verdict ??= _license.Check(false);
            refusal = verdict.Allowed ? null : verdict.Message;
            return verdict.Allowed;
        }

        public void Invalidate()
        {
            lock (_lock)
                _verdict = null;
        }
    }
}
