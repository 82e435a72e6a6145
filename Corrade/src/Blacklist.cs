/*
 * Keeps a case-insensitive set of identifiers read from an embedded text resource, one entry per
 * line, and answers membership queries for plain strings or UUIDs. The full constructor starts
 * loading the embedded list and subscribes to configuration change events. Each change replaces
 * the stored configuration with the sender. Dispose removes that subscription.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Logging;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade
{
    public class Blacklist : IDisposable
    {
        private HashSet<string> Identifiers { get; }

        private CorradeConfiguration.CorradeConfiguration Configuration { get; set; }

        private Corrade Corrade { get; }

        private Log Log { get; }

        public Blacklist()
        {
            // Ordinal case-insensitive comparison makes "ABC" and "abc" the same entry, both for
            // lookups and for the duplicate check while loading.
            Identifiers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        public Blacklist(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log) : this()
        {
            Corrade = corrade;
            Configuration = configuration;
            Log = log;
            // Load embedded blacklists.
            Load("Corrade.Blacklist.txt");
            Configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public void Dispose()
        {
            Configuration.PropertyChanged -= Configuration_PropertyChanged;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }

        public bool IsBlacklisted(string identifier)
        {
            return Identifiers.Contains(identifier);
        }

        public bool IsBlacklisted(UUID identifier)
        {
            // The UUID is cast to its string form and then looked up under the same
            // case-insensitive rule as plain strings.
            return Identifiers.Contains((string) identifier);
        }

        private async Task Load(string resource)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            await using Stream stream = assembly.GetManifestResourceStream(resource);
            // A resource that is not found yields a null stream, so the set is left unchanged
            // instead of an exception being thrown.
            if (stream == null) return;
            using StreamReader reader = new StreamReader(stream);
            while (!reader.EndOfStream)
            {
                string buffer = await reader.ReadLineAsync();
                if (string.IsNullOrEmpty(buffer)) continue;
                // Trimming keeps surrounding whitespace from producing distinct entries, and a
                // whitespace-only line becomes empty and is skipped on the next check.
                string entry = buffer.Trim();
                if (string.IsNullOrEmpty(entry)) continue;
                if (Identifiers.Contains(entry)) continue;
                Identifiers.Add(entry);
            }
        }
    }
}
