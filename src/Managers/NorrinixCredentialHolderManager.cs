/*
 * Serves credential holder lookups and name searches to the platform, using the Norrinix client
 * and a local EmpCache. Lookups go to the client every time, while searches scan only the cache,
 * which the client's CredentialHolderChanged event fills and prunes. Each cache change that
 * matters is reported to the platform by invalidating the affected holder id. Close must be called
 * to detach the event handler from the client.
 */
using System;
using System.Collections.Generic;
using VideoOS.Platform.AccessControl.Plugin;
using VideoOS.Platform.AccessControl.Elements;
using Norrinix.Managers.Personal;
using Norrinix.Client;
using Norrinix.Configuration;

namespace Norrinix.Managers
{
    class NorrinixCredentialHolderManager : ACCredentialHolderManager
    {
        private readonly NorrinixSystemProperties _systemProperties;
        private readonly NorrinixClient _client;
        private EmpCache _empCache;

        override public bool CredentialHolderImageOverrideEnabled
        {
            get { return false; }
        }

        override public bool CredentialHolderSearchSupported
        {
            get { return true; }
        }

        public void Close()
        {
            _client.CredentialHolderChanged -= client_CredentialHolderChanged;
        }

        public NorrinixCredentialHolderManager(NorrinixSystemProperties systemProperties, NorrinixClient client)
        {
            _systemProperties = systemProperties;
            _client = client;
            _client.CredentialHolderChanged += client_CredentialHolderChanged;
            _empCache = new EmpCache();
            // Passes null rather than a list of ids, right after construction while the cache is
            // still empty.
            FireCredentialHoldersInvalidated(null);
        }

        /// <summary>
        /// Returns null both when the client finds no holder and when it throws
        /// NorrinixClientException; that error is logged, not rethrown.
        /// </summary>
        override public ACCredentialHolder GetCredentialHolder(string credentialHolderId)
        {
            // Only NorrinixClientException is caught, so any other exception from parsing or
            // lookup reaches the caller.
            try
            {
                CredentialHolderDescriptor cred = _client.GetEmp(NorrinixTypeConverter.ParseEmpId(credentialHolderId));
                if (cred !=  null)
                {
                    return NorrinixTypeConverter.ToAcCredentialHolder(cred, _systemProperties);
                }
            }
            catch (NorrinixClientException ex)
            {
                ACUtil.Log(true, "Norrinix.Plugin.CredentialHolderManager", "Error looking up credential holder: " + ex.Message + '\n' + ex.StackTrace);
            }

            return null;
        }

        override public ACCredentialHolderSearchResults SearchCredentialHolders(string searchString, int searchLimit)
        {
            // Null and empty strings both mean no filter, so every cached entry up to the limit is
            // listed.
            bool searching = !String.IsNullOrEmpty(searchString);
            bool clipped = false;
            int resultCount = 0;
            var results = new List<ACCredentialHolderSearchResult>();
            try
            {
                // Entries is a copy taken under the cache lock, so the scan sees one snapshot even
                // if events change the cache meanwhile.
                foreach (Emp cred in _empCache.Entries)
                {
                    if (searching)
                    {
                        string search = searchString.ToLower();
                        // The limit is checked before each further entry is examined, so clipped
                        // turns true whenever another entry remains, even one that would not
                        // match. With limit 2 and matching entries A, B and C, A and B are
                        // returned and C sets clipped. A limit of 0 returns nothing.
                        if (resultCount == searchLimit)
                        {
                            clipped = true;
                            break;
                        }
                        if (cred.Name.ToLower().Contains(search))
                        {
                            results.Add(new ACCredentialHolderSearchResult(NorrinixTypeConverter.CreateCredentialHolderId(cred.Id), cred.Name, new string[0]));
                            resultCount += 1;
                        }
                    }
                    else
                    {
                        if (resultCount == searchLimit)
                        {
                            clipped = true;
                            break;
                        }
                        results.Add(new ACCredentialHolderSearchResult(NorrinixTypeConverter.CreateCredentialHolderId(cred.Id), cred.Name, new string[0]));
                        resultCount += 1;
                    }
                }
            }
            catch (NorrinixClientException ex)
            {
                ACUtil.Log(true, "Norrinix.Plugin.NorrinixCredentialHolderManager", "Error searching credential holders: " + ex.Message + '\n' + ex.StackTrace);
            }
            
            // Results gathered before a client error are still returned, with clipped as it stood
            // at that point.
            return new ACCredentialHolderSearchResults(results, clipped);
        }

        void client_CredentialHolderChanged(object sender, CredentialHolderChangedEventArgs e)
        {
            try
            {
                if (e.Type == CredentialHolderChangeType.Updated)
                {
                    // Update adds a holder it has not seen before but returns false for it, so
                    // only a changed name or photo timestamp of a known holder raises an
                    // invalidation.
                    if (_empCache.Update(e.Emp))
                    {
                        FireCredentialHoldersInvalidated(new[] { NorrinixTypeConverter.CreateCredentialHolderId(e.Emp.Id)});
                    }
                }
                else if(e.Type == CredentialHolderChangeType.Removed)
                {
                    // Remove returns false for an id that is not in the cache, so unknown holders
                    // raise nothing; other change types are ignored.
                    if (_empCache.Remove(e.Emp.Id))
                    {
                        FireCredentialHoldersInvalidated(new[] { NorrinixTypeConverter.CreateCredentialHolderId(e.Emp.Id) });
                    }
                }
            }
            catch (NorrinixClientException ex)
            {
                ACUtil.Log(true, "Norrinix.Plugin.NorrinixCredentialHolderManager", "Error updating credential holder: " + ex.Message + '\n' + ex.StackTrace);
            }
        }
    }
}
