// Stand-in of the host framework (UC.Common): networking, hashing, logging, preferences, branding
// and the async lock, with only the members that the plug-in calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Nito.AsyncEx;

namespace UC.Common.Networking
{
    public class HttpClientFactory
    {
        public static HttpClientFactory Default { get; } = new HttpClientFactory();

        public HttpClient CreateHttpClient() => new HttpClient();
    }

    public static class HttpClientExtensions
    {
        /// <summary>
        /// Sends the request with the headers given; a status that is no success throws.
        /// </summary>
        public static async Task<string> ExecuteWithHeaders(this HttpClient client, string url, HttpMethod method,
            IDictionary<string, string> headers, HttpContent content = null)
        {
            using var request = new HttpRequestMessage(method, url) { Content = content };
            foreach (var header in headers)
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            using var response = await client.SendAsync(request).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
    }
}

namespace UC.Common.Utils
{
    public static class HashUtils
    {
        public static string Md5(string text) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    public static class DictionaryUtils
    {
        public static Dictionary<string, string> CreateStringDictionaryAndAdd(string key, string value) =>
            new Dictionary<string, string> { { key, value } };
    }
}

namespace UC.Common.Logging
{
    public static class Logger
    {
        public static void Debug(string message) => Console.WriteLine(message);

        public static void Exception(Exception exception, string where, string tag) =>
            Console.WriteLine($"[{tag}] {where}: {exception.GetType().Name}: {exception.Message}");
    }
}

namespace UC.Common.Preferences
{
    /// <summary>
    /// Held in memory for the process.
    /// </summary>
    public class Preferences
    {
        public static Preferences Default { get; } = new Preferences();

        private readonly ConcurrentDictionary<string, string> _values = new ConcurrentDictionary<string, string>();

        public string GetString(string key, string group) => _values.TryGetValue(group + "/" + key, out var value) ? value : null;

        public void SetString(string key, string value, string group) => _values[group + "/" + key] = value;
    }
}

namespace UC.Common.Branding
{
    /// <summary>
    /// Branded strings come from the environment variable of the same name.
    /// </summary>
    public class Branding
    {
        public static Branding Current { get; } = new Branding();

        public string GetString(string name) => Environment.GetEnvironmentVariable(name);
    }

    public class ResStrings
    {
        public static ResStrings Current { get; } = new ResStrings();

        /// <summary>The REST server used when a login names none.</summary>
        public string TelepoDefaultUrl => Branding.Current.GetString(nameof(TelepoDefaultUrl));

        /// <summary>The name of the branded string that holds the event connection's URL.</summary>
        public string TelepoVersionUrl => nameof(TelepoVersionUrl);
    }
}

namespace UC.Common.Misc
{
    /// <summary>
    /// An object that is replaced under a writer lock and used under reader locks.
    /// </summary>
    public class AsyncLocked<T>
    {
        private readonly AsyncReaderWriterLock _lock = new AsyncReaderWriterLock();
        private T _value;

        public async Task UpdateObject(Func<T, Task<T>> update)
        {
            using (await _lock.WriterLockAsync())
                _value = await update(_value);
        }

        public async Task ReaderLock(Func<T, Task> action)
        {
            using (await _lock.ReaderLockAsync())
                await action(_value);
        }

        public async Task<R> ReaderLockForResult<R>(Func<T, Task<R>> action)
        {
            using (await _lock.ReaderLockAsync())
                return await action(_value);
        }
    }
}
