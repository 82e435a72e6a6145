/*
 * Builds an extension-to-MIME-type lookup from a file in the Apache mime.types layout, where each
 * line holds a type, tabs, then space-separated extensions. LoadMimeTypes must run before GetMime
 * can return anything but empty strings, and it reports failure as a tuple instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Corrade.Helpers.Web
{
    public class ApacheMime : IDisposable
    {
        private readonly string _file;
        private readonly Dictionary<string, string> _apacheMimeTypes = new Dictionary<string, string>();

        /// <summary>
        /// Lines starting with '#' never match. Type takes the text before the first run of tabs
        /// and Extension the rest, so "text/html\t\thtml htm" gives type text/html and extensions
        /// "html htm".
        /// </summary>
        private readonly Regex _apacheMimeTypesRegex =
            new Regex(@"^(?<Type>[^#].+?)\t+(?<Extension>.+?)$", RegexOptions.Compiled);

        public ApacheMime(string file)
        {
            _file = file;
        }

        public void Dispose()
        {
        }

        public async Task<(bool success, Exception exception)> LoadMimeTypes(CancellationToken cancellationToken)
        {
            try
            {
                await using var fileStream = new FileStream(_file, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite);
                using var streamReader = new StreamReader(fileStream, Encoding.UTF8);
                while (!streamReader.EndOfStream)
                {
                    var line = await streamReader.ReadLineAsync();
                    if (!_apacheMimeTypesRegex.IsMatch(line)) continue;
                    var match = _apacheMimeTypesRegex.Match(line);
                    var type = match.Groups["Type"].Captures[0].Value;
                    var extension = match.Groups["Extension"].Captures[0].Value;
                    if (string.IsNullOrEmpty(type) || string.IsNullOrEmpty(extension)) continue;
                    foreach (var ext in match.Groups["Extension"].Captures[0].Value.Split(' '))
                    {
                        // The first type read for an extension wins; later lines naming the same
                        // extension are ignored.
                        if (!_apacheMimeTypes.ContainsKey(ext))
                            _apacheMimeTypes.Add(ext, type);
                    }
                }

                return (true, null);
            }
            catch (Exception e)
            {
                return (false, e);
            }
        }

        public string GetMime(string ext)
        {
            // Every dot is removed, so ".html" and "html" both look up "html"; an unknown
            // extension yields an empty string.
            var e = ext.Replace(".", string.Empty);
            return !_apacheMimeTypes.TryGetValue(e, out var mime) ? string.Empty : mime;
        }
    }
}
