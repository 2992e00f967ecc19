// Stands in for Azure Resource Manager behind the preview management clients: resources are kept in
// memory by resource id (so per subscription); a get of something absent fails with 404, long-running
// operations complete at once (a failed one throws its failure when waited for or read). The account
// (subscriptions, regions, VM sizes, the public addresses handed out, resources that already exist)
// comes from a settings file: the path in the environment variable AZURE_MANAGEMENT_SETTINGS, or
// azure-management.json beside this assembly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Azure.Core;
using Newtonsoft.Json.Linq;

namespace Azure.ResourceManager
{
    internal static class Arm
    {
        internal static readonly JObject Settings;
        internal static readonly Dictionary<string, JObject> Store = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);

        static Arm()
        {
            string path = Environment.GetEnvironmentVariable("AZURE_MANAGEMENT_SETTINGS");
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(Path.GetDirectoryName(typeof(Arm).Assembly.Location), "azure-management.json");
            }
            Settings = JObject.Parse(File.ReadAllText(path));
            foreach (JProperty resource in ((JObject)Settings["resources"] ?? new JObject()).Properties())
            {
                Save(resource.Name, (JObject)resource.Value);
            }
        }

        internal static Response Ok => new OkResponse();

        internal static string Norm(string location) => location?.Replace(" ", "").ToLowerInvariant();

        internal static string Group(string sub, string group) => "/subscriptions/" + sub + "/resourceGroups/" + group;

        internal static RequestFailedException Fail(int status, string code, string message) => new RequestFailedException(status, message, code, null);

        internal static void CheckLocation(string location)
        {
            if (!Settings["regions"].Any(r => Norm((string)r) == Norm(location)))
            {
                throw Fail(400, "LocationNotAvailableForResourceType", "The provided location '" + location + "' is not available.");
            }
        }

        private static void CheckScope(string id)
        {
            string[] parts = id.Split('/');
            if (parts.Length < 3 || !Settings["subscriptions"].Any(s => (string)s["SubscriptionId"] == parts[2]))
            {
                throw Fail(404, "SubscriptionNotFound", "The subscription of '" + id + "' could not be found.");
            }
            if (parts.Length > 5 && !Store.ContainsKey(Group(parts[2], parts[4])))
            {
                throw Fail(404, "ResourceGroupNotFound", "Resource group '" + parts[4] + "' could not be found.");
            }
        }

        internal static JObject Raw(string id)
        {
            lock (Store)
            {
                if (id != null && id.StartsWith("/subscriptions/"))
                {
                    CheckScope(id);
                    if (Store.TryGetValue(id, out JObject found))
                    {
                        return found;
                    }
                }
            }
            throw Fail(404, "ResourceNotFound", "The Resource '" + id + "' was not found.");
        }

        internal static T Get<T>(string id) => Raw(id).ToObject<T>();

        internal static T Put<T>(string id, T model)
        {
            JObject json = JObject.FromObject(model);
            Save(id, json);
            return json.ToObject<T>();
        }

        private static void Save(string id, JObject json)
        {
            string location = (string)json["Location"];
            if (location != null)
            {
                CheckLocation(location);
                json["Location"] = Norm(location);
            }
            json["Id"] = id;
            json["Name"] = id.Substring(id.LastIndexOf('/') + 1);
            lock (Store)
            {
                CheckScope(id);
                Store[id] = json;
            }
        }

        internal static void Delete(string id)
        {
            lock (Store)
            {
                CheckScope(id);
                foreach (string key in Store.Keys.Where(k => k.Equals(id, StringComparison.OrdinalIgnoreCase)
                    || k.StartsWith(id + "/", StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    Store.Remove(key);
                }
            }
        }

        // Resources of one type directly under scope, or in any resource group of the subscription scope.
        internal static List<T> List<T>(string scope, string type)
        {
            Regex match = new Regex("^" + Regex.Escape(scope) + "/(resourceGroups/[^/]+/providers/)?" + Regex.Escape(type) + "/[^/]+$", RegexOptions.IgnoreCase);
            lock (Store)
            {
                CheckScope(scope);
                return Store.Where(e => match.IsMatch(e.Key)).Select(e => e.Value.ToObject<T>()).ToList();
            }
        }

        internal static Response<T> Value<T>(T value) => Response.FromValue(value, Ok);

        /// <summary>
        /// This stub always gives one page with no continuation token, unlike the service, which
        /// may split a long list over several pages.
        /// </summary>
        internal static Pageable<T> Pages<T>(IReadOnlyList<T> items) => Pageable<T>.FromPages(new[] { Page<T>.FromValues(items, null, Ok) });

        internal static AsyncPageable<T> AsyncPages<T>(IReadOnlyList<T> items) => AsyncPageable<T>.FromPages(new[] { Page<T>.FromValues(items, null, Ok) });

        internal static TOperation Done<TOperation, T>(T value) where TOperation : ArmOperation<T>, new() => new TOperation { Result = value };

        internal static ArmOperation<T> Done<T>(T value) => Done<ArmOperation<T>, T>(value);

        private class OkResponse : Response
        {
            public override int Status => 200;
            public override string ReasonPhrase => "OK";
            public override Stream ContentStream { get; set; }
            public override string ClientRequestId { get; set; } = "";
            public override void Dispose() { }
            /// <summary>
            /// No headers are ever present in this stub, while real responses carry service headers
            /// such as the request id.
            /// </summary>
            protected override bool TryGetHeader(string name, out string value) { value = null; return false; }
            protected override bool TryGetHeaderValues(string name, out IEnumerable<string> values) { values = null; return false; }
            protected override bool ContainsHeader(string name) => false;
            protected override IEnumerable<HttpHeader> EnumerateHeaders() => Enumerable.Empty<HttpHeader>();
        }
    }

    /// <summary>What every tracked resource has; its id and name are set when it is stored.</summary>
    public class TrackedResource
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Location { get; set; }
    }

    /// <summary>A long-running operation that has completed when it is returned.</summary>
    public class ArmOperation<T> : Operation<T>
    {
        internal T Result;
        internal RequestFailedException Failure;
        /// <summary>
        /// Empty in this stub; a real operation has an id from which it can be resumed.
        /// </summary>
        public override string Id => "";
        public override T Value => Failure == null ? Result : throw Failure;
        public override bool HasValue => true;
        public override bool HasCompleted => true;
        public override Response GetRawResponse() => Arm.Ok;
        /// <summary>
        /// Never polls here; a real operation asks the service for its current status.
        /// </summary>
        public override Response UpdateStatus(CancellationToken cancellationToken = default) => Arm.Ok;
        public override ValueTask<Response> UpdateStatusAsync(CancellationToken cancellationToken = default) => new ValueTask<Response>(Arm.Ok);
        public override ValueTask<Response<T>> WaitForCompletionAsync(CancellationToken cancellationToken = default)
            => Failure == null ? new ValueTask<Response<T>>(Arm.Value(Result)) : new ValueTask<Response<T>>(Task.FromException<Response<T>>(Failure));
        /// <summary>
        /// The polling interval is ignored here, since nothing is waited for, unlike a real
        /// operation, which waits between polls.
        /// </summary>
        public override ValueTask<Response<T>> WaitForCompletionAsync(TimeSpan pollingInterval, CancellationToken cancellationToken) => WaitForCompletionAsync(cancellationToken);
    }

    /// <summary>Operations on one resource type of a subscription.</summary>
    public class ResourceOperations
    {
        internal readonly string Sub;
        internal readonly string Type;

        internal ResourceOperations(string subscriptionId, string type)
        {
            Sub = subscriptionId;
            Type = type;
        }

        internal string Id(string group, string name) => Arm.Group(Sub, group) + "/providers/" + Type + "/" + name;

        internal T Get<T>(string group, string name) => Arm.Get<T>(Id(group, name));

        internal List<T> List<T>(string group) => Arm.List<T>(group == null ? "/subscriptions/" + Sub : Arm.Group(Sub, group) + "/providers", Type);

        internal T Put<T>(string group, string name, T model) => Arm.Put(Id(group, name), model);

        internal Response Delete(string group, string name)
        {
            Arm.Delete(Id(group, name));
            return Arm.Ok;
        }
    }
}
