// Stand-in for Revit's external services (Autodesk.Revit.DB.ExternalService: the servers that model files register) and for
// the export-view selection add-in (Autodesk.Revit.Addin.ExportViewSelector: the selection stored in the model file).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.ExternalService
{
    public class ExternalServiceId : IEquatable<ExternalServiceId>
    {
        internal ExternalServiceId(Guid guid, string name)
        {
            Guid = guid;
            Name = name;
        }

        internal Guid Guid { get; }
        internal string Name { get; }

        public bool Equals(ExternalServiceId other)
        {
            return other != null && other.Guid == Guid;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ExternalServiceId);
        }

        public override int GetHashCode()
        {
            return Guid.GetHashCode();
        }
    }

    public static class ExternalServices
    {
        public static class BuiltInExternalServices
        {
            public static ExternalServiceId DuctFittingAndAccessoryPressureDropService { get; } =
                new ExternalServiceId(new Guid("a3bd2f7a-1c0e-4a86-9a1e-25d0c1f3e6d1"), nameof(DuctFittingAndAccessoryPressureDropService));

            public static ExternalServiceId PipeFittingAndAccessoryPressureDropService { get; } =
                new ExternalServiceId(new Guid("7d4b6c2e-58f1-4b0c-8e3a-9f6a2d1b4c72"), nameof(PipeFittingAndAccessoryPressureDropService));

            internal static IEnumerable<ExternalServiceId> All => new[] { DuctFittingAndAccessoryPressureDropService, PipeFittingAndAccessoryPressureDropService };
        }
    }

    public static class ExternalServiceRegistry
    {
        private static readonly Dictionary<Guid, ExternalService> Services = new Dictionary<Guid, ExternalService>();

        /// <summary>
        /// Only the duct and pipe pressure-drop services are known built-ins here, each created on
        /// its first request. Any other id gives null unless a model file registered a server under
        /// its GUID, whereas Revit provides many more built-in services.
        /// </summary>
        public static ExternalService GetService(ExternalServiceId serviceId)
        {
            if (serviceId == null)
            {
                throw new ArgumentNullException(nameof(serviceId));
            }
            lock (Services)
            {
                if (!Services.TryGetValue(serviceId.Guid, out var service) && ExternalServices.BuiltInExternalServices.All.Contains(serviceId))
                {
                    service = Services[serviceId.Guid] = new ExternalService();
                }
                return service;
            }
        }

        // A server that a model file registers (ModelFile.cs, "externalServers"); service: the built-in name or its GUID.
        internal static void Register(string service, Guid serverId, string serverName)
        {
            var id = ExternalServices.BuiltInExternalServices.All.FirstOrDefault(s => s.Name == service || s.Guid.ToString() == service?.ToLowerInvariant());
            var service1 = id != null ? GetService(id) : null;
            if (service1 == null && Guid.TryParse(service, out var guid))
            {
                lock (Services)
                {
                    if (!Services.TryGetValue(guid, out service1))
                    {
                        service1 = Services[guid] = new ExternalService();
                    }
                }
            }
            service1?.Add(new Server(serverId, serverName));
        }

        private class Server : IExternalServer
        {
            private readonly string _name;

            public Server(Guid id, string name)
            {
                Id = id;
                _name = name;
            }

            public Guid Id { get; }

            public string GetName()
            {
                return _name;
            }
        }

        internal static Guid ServerId(IExternalServer server)
        {
            return server is Server s ? s.Id : Guid.Empty;
        }
    }

    /// <summary>
    /// GetServer is the only public member here, whereas Revit's ExternalService can also add, list
    /// and activate servers (AddServer, GetRegisteredServerIds, SetActiveServers).
    /// </summary>
    public class ExternalService
    {
        private readonly List<IExternalServer> _servers = new List<IExternalServer>();

        internal ExternalService()
        {
        }

        public IExternalServer GetServer(Guid serverId)
        {
            lock (_servers)
            {
                return _servers.FirstOrDefault(s => ExternalServiceRegistry.ServerId(s) == serverId);
            }
        }

        internal void Add(IExternalServer server)
        {
            lock (_servers)
            {
                var id = ExternalServiceRegistry.ServerId(server);
                _servers.RemoveAll(s => ExternalServiceRegistry.ServerId(s) == id);
                _servers.Add(server);
            }
        }
    }

    /// <summary>
    /// Only GetName is declared here, whereas Revit's IExternalServer also has members such as
    /// GetServerId, GetServiceId and GetVendorId.
    /// </summary>
    public interface IExternalServer
    {
        string GetName();
    }
}

namespace Autodesk.Revit.Addin.ExportViewSelector
{
    public class ExportViewOptionData
    {
        internal ExportViewOptionData(int majorVersion, List<View> views, IList<ViewSheetSet> viewSets)
        {
            MajorVersion = majorVersion;
            ExportViews = views;
            ExportViewSets = viewSets;
        }

        public List<View> ExportViews { get; }
        public IList<ViewSheetSet> ExportViewSets { get; }
        public int MajorVersion { get; }
    }

    public static class ExportViewOptionHelper
    {
        // The export-view selection stored in the model; MajorVersion 0 (and nothing selected) when the model stores none.
        public static ExportViewOptionData GetExportViewData(Document document)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }
            var views = document._exportViewIds.Select(id => document.GetElement(id)).OfType<View>().ToList();
            var sets = document._exportSheetSetIds.Select(id => document.GetElement(id)).OfType<ViewSheetSet>().ToList();
            return new ExportViewOptionData(document._exportMajorVersion, views, sets);
        }
    }
}
