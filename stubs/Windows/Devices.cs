// Stand-in for Windows.Devices.Enumeration and .Pnp (WinRT, not served here): finds devices in the
// list the host side fills (DeviceInformation.Devices, PnpObject.Objects). A filter is a set of
// Name:="value" terms joined by AND, each matching a property's text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformation
    {
        public static List<DeviceInformation> Devices = new List<DeviceInformation>();

        public DeviceInformation(string a_id, IDictionary<string, object> a_properties)
        {
            Id = a_id;
            Properties = new Dictionary<string, object>(a_properties);
        }

        public string Id { get; private set; }

        public IReadOnlyDictionary<string, object> Properties { get; private set; }

        /// <summary>
        /// The additional-properties argument is ignored and every stored property is returned,
        /// whereas WinRT adds the requested ones.
        /// </summary>
        public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(string a_aqsFilter, IEnumerable<string> a_additionalProperties)
        {
            List<DeviceInformation> l_found;
            lock (Devices)
                l_found = Devices.Where(d => Filter.Matches(a_aqsFilter, d.Properties)).ToList();
            return new TaskAsyncOperation<DeviceInformationCollection>(Task.FromResult(new DeviceInformationCollection(l_found)));
        }

        internal static class Filter
        {
            /// <summary>
            /// Only exact Name:="value" terms joined by AND are understood, compared as text
            /// ignoring case. A filter with any other term, an empty one included, matches nothing
            /// here, whereas WinRT evaluates full AQS.
            /// </summary>
            public static bool Matches(string a_filter, IReadOnlyDictionary<string, object> a_properties)
            {
                foreach (string l_term in Regex.Split(a_filter, @"\s+AND\s+"))
                {
                    Match l_match = Regex.Match(l_term.Trim(), "^(.+?):=\"(.*)\"$");
                    object l_value;
                    if (!l_match.Success || !a_properties.TryGetValue(l_match.Groups[1].Value, out l_value)
                        || !string.Equals(Convert.ToString(l_value), l_match.Groups[2].Value, StringComparison.OrdinalIgnoreCase))
                        return false;
                }
                return true;
            }
        }
    }

    public sealed class DeviceInformationCollection : List<DeviceInformation>
    {
        internal DeviceInformationCollection(IEnumerable<DeviceInformation> a_items) : base(a_items)
        {
        }
    }
}

namespace Windows.Devices.Enumeration.Pnp
{
    public enum PnpObjectType
    {
        Unknown = 0,
        DeviceInterface = 1,
        DeviceContainer = 2,
        Device = 3,
        DeviceInterfaceClass = 4
    }

    public sealed class PnpObject
    {
        public static List<PnpObject> Objects = new List<PnpObject>();

        public PnpObject(PnpObjectType a_type, string a_id, IDictionary<string, object> a_properties)
        {
            Type = a_type;
            Id = a_id;
            Properties = new Dictionary<string, object>(a_properties);
        }

        public PnpObjectType Type { get; private set; }

        public string Id { get; private set; }

        public IReadOnlyDictionary<string, object> Properties { get; private set; }

        public static IAsyncOperation<PnpObject> CreateFromIdAsync(PnpObjectType a_type, string a_id, IEnumerable<string> a_requestedProperties)
        {
            PnpObject l_found;
            lock (Objects)
                l_found = Objects.FirstOrDefault(o => o.Type == a_type && o.Id == a_id);
            if (l_found == null)
                throw new ArgumentException("Element not found: " + a_id);
            return new TaskAsyncOperation<PnpObject>(Task.FromResult(l_found));
        }

        public static IAsyncOperation<PnpObjectCollection> FindAllAsync(PnpObjectType a_type, IEnumerable<string> a_requestedProperties, string a_aqsFilter)
        {
            List<PnpObject> l_found;
            lock (Objects)
                l_found = Objects.Where(o => o.Type == a_type && DeviceInformation.Filter.Matches(a_aqsFilter, o.Properties)).ToList();
            return new TaskAsyncOperation<PnpObjectCollection>(Task.FromResult(new PnpObjectCollection(l_found)));
        }
    }

    public sealed class PnpObjectCollection : List<PnpObject>
    {
        internal PnpObjectCollection(IEnumerable<PnpObject> a_items) : base(a_items)
        {
        }
    }
}
