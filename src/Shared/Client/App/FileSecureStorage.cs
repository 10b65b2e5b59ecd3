/*
 * Keeps every secret as a string in one in-memory dictionary, keyed by a kind prefix plus the
 * caller's key, for example "ca:" + host. The dictionary is loaded once from the JSON file in the
 * constructor. Each write changes the dictionary and rewrites the whole file under _lock, and on
 * systems other than Windows sets the file to owner read and write only. Reads come from memory
 * alone, so changes another process makes to the file after construction are not seen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Utility.Json;

namespace Shared.Client.App
{
    /// <summary>
    /// ISecureStorage kept in secure-storage.json in the data folder, readable by its owner only. It is
    /// also the stored configuration that logins without the user answer from.
    /// </summary>
    public class FileSecureStorage : ISecureStorage, IConfiguratorManager
    {
        /// <summary>
        /// The prefixes keep the kinds apart: host "x" has its CA under "ca:x" and its next CA
        /// under "next-ca:x".
        /// </summary>
        private const string Cookie = "cookie:";
        private const string Ca = "ca:";
        private const string NextCa = "next-ca:";
        private const string Certificate = "certificate:";
        private const string CredentialsPrefix = "credentials:";

        private readonly string _path;
        private readonly object _lock = new object();
        private readonly Dictionary<string, string> _entries;

        public FileSecureStorage(string dataFolder)
        {
            _path = Path.Combine(dataFolder, "secure-storage.json");
            // A missing file, or one that deserializes to null, starts an empty store.
            _entries = File.Exists(_path)
                ? Serializer.ToObject<Dictionary<string, string>>(File.ReadAllText(_path)) ?? new Dictionary<string, string>()
                : new Dictionary<string, string>();
        }

        public string FetchOnBoardingCookie(string key) => Fetch(Cookie + key);

        public void StoreOnBoardingCookie(string key, string cookie) => Store(Cookie + key, cookie);

        public string FetchCaCertificate(string host) => Fetch(Ca + host);

        public void StoreCaCertificate(string host, string pemCertificate) => Store(Ca + host, pemCertificate);

        public string FetchNextCaCertificate(string host) => Fetch(NextCa + host);

        public void StoreNextCaCertificate(string host, string pemCertificate) => Store(NextCa + host, pemCertificate);

        public void StoreCertificate(string name, string pkcs12) => Store(Certificate + name, pkcs12);

        public void MigrateNextCaCertificate(string host, string oldOnBoardingPrefix, string newOnBoardingPrefix)
        {
            lock (_lock)
            {
                // Fetch takes the same lock again, which a Monitor allows. If no next CA is
                // stored, the CA entry is set to null rather than removed.
                _entries[Ca + host] = Fetch(NextCa + host);
                _entries.Remove(NextCa + host);
                // The keys are copied with ToList so entries can be changed while looping.
                // Example: with old prefix "a" and new prefix "b", "cookie:a42" becomes
                // "cookie:b42".
                foreach (var key in _entries.Keys.Where(k => k.StartsWith(Cookie + oldOnBoardingPrefix)).ToList())
                {
                    _entries[Cookie + newOnBoardingPrefix + key.Substring(Cookie.Length + oldOnBoardingPrefix.Length)] = _entries[key];
                    _entries.Remove(key);
                }
                // The whole migration is written in one save.
                Save();
            }
        }

        public List<X509Certificate2> FetchCertificates()
        {
            lock (_lock)
            {
                // Each entry is decoded from base64 PKCS#12 with no password. One undecodable
                // entry throws, and then no list is returned.
                return _entries.Where(entry => entry.Key.StartsWith(Certificate))
                    .Select(entry => X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(entry.Value), null))
                    .ToList();
            }
        }

        public void StoreCredentials(Credentials credentials)
        {
            lock (_lock)
            {
                _entries[CredentialsPrefix + "username"] = credentials.Username;
                _entries[CredentialsPrefix + "password"] = credentials.Password;
                Save();
            }
        }

        public Credentials GetCredentials()
        {
            var username = Fetch(CredentialsPrefix + "username");
            // Without a stored username there are no credentials; the password alone may still be
            // null.
            return username == null ? null : new Credentials(username, Fetch(CredentialsPrefix + "password"));
        }

        /// <summary>
        /// No certificate is preferred: a certificate sign-in waits for the user's choice.
        /// </summary>
        public string PreferredAuthenticationCertificateName => null;

        public void RemoveCredentials()
        {
            lock (_lock)
            {
                // The keys are copied first because entries are removed while looping.
                foreach (var key in _entries.Keys.Where(k => k.StartsWith(CredentialsPrefix)).ToList())
                {
                    _entries.Remove(key);
                }
                Save();
            }
        }

        public void Wipe()
        {
            lock (_lock)
            {
                _entries.Clear();
                // Deleting a missing file does not throw, and the next Store writes a new file.
                File.Delete(_path);
            }
        }

        private string Fetch(string key)
        {
            lock (_lock)
            {
                return _entries.TryGetValue(key, out var value) ? value : null;
            }
        }

        private void Store(string key, string value)
        {
            lock (_lock)
            {
                // A null value removes the key, which keeps the rule that a missing entry reads as
                // null.
                if (value == null) _entries.Remove(key);
                else _entries[key] = value;
                Save();
            }
        }

        private void Save()
        {
            File.WriteAllText(_path, Serializer.ToJson(_entries));
            // Unix file modes do not apply on Windows.
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(_path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
        }
    }
}
