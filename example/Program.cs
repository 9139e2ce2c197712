/*
 * Builds a control point whose event handlers print found devices, action responses and event
 * variables. It then creates a renderer and a server with managed action handlers, invokes Play,
 * SetVolume and Browse on them through the control point, and subscribes to the renderer's
 * AVTransport events. The device records are set only inside DeviceAdded, so both devices must
 * have been reported before the invocations run.
 */
using System;
using msclr.interop;
using Platinum;

namespace Example
{
    /// <summary>
    /// A media renderer, a media server and a control point that finds both, invokes their actions and
    /// subscribes to the renderer's AVTransport events.
    /// </summary>
    public static unsafe class Program
    {
        /// <summary>
        /// Devices are told apart by UUID. DeviceAdded compares each found device's UUID against
        /// these two constants.
        /// </summary>
        private const string RendererUuid = "5f1c0e6a-0000-4000-8000-000000000001";
        private const string ServerUuid = "5f1c0e6a-0000-4000-8000-000000000002";

        public static void Main()
        {
            var controlPoint = new ControlPoint();
            var controlPointBridge = new ControlPointEventBridge(controlPoint);
            // These stay null until a device with the matching UUID is reported. The GetService
            // calls below need both of them set.
            DeviceData rendererData = null, serverData = null;
            controlPoint.DeviceAdded += device =>
            {
                var uuid = Text(device.Uuid());
                Console.WriteLine("Found " + Text(device.FriendlyName()) + " (" + uuid + ") at " + Text(device.URLBase()));
                if (uuid == RendererUuid)
                {
                    rendererData = device;
                }
                if (uuid == ServerUuid)
                {
                    serverData = device;
                }
            };
            controlPoint.ActionResponse += (error, action) =>
            {
                // A null error is printed as no error; otherwise the exception's message is
                // printed.
                Console.WriteLine("Response to " + action.ActionDescription.Name + ": " + (error == null ? "no error" : error.Message));
            };
            controlPoint.EventNotify += (service, vars) =>
            {
                Console.WriteLine("Event from " + service.EventSubUrl);
                // vars reads the native list lazily, so each Name and Value is fetched from native
                // memory during this loop.
                foreach (var variable in vars)
                {
                    Console.WriteLine("  " + variable.Name + " = '" + variable.Value + "'");
                }
            };
            // This is registered after all three handlers are attached, so a device reported
            // during this call still reaches DeviceAdded.
            controlPoint.AddCtrlPointDelegate(controlPointBridge);

            var renderer = new MediaRenderer("Example Renderer", RendererUuid, 49152);
            renderer.OnPlayDelegate = action =>
            {
                Console.WriteLine("Renderer Play: InstanceID=" + action.GetArgumentValue("InstanceID") + " Speed=" + action.GetArgumentValue("Speed"));
                // Returning 0 gives the Neptune SUCCESS result.
                return 0;
            };
            renderer.OnSetVolumeDelegate = action =>
            {
                Console.WriteLine("Renderer SetVolume: Channel=" + action.GetArgumentValue("Channel") + " DesiredVolume=" + action.GetArgumentValue("DesiredVolume"));
                return 0;
            };
            var rendererBridge = new MediaRendererEventBridge(renderer);
            // Both handlers are assigned before the bridge is set, so they are in place before
            // anything below invokes them.
            renderer.SetDelegate(rendererBridge);

            var server = new MediaServer("Example Server", ServerUuid, 49153);
            // Only the direct-children browse handler is assigned here; BrowseMetadata and Search
            // get no handler.
            server.OnBrowseDirectChildrenDelegate = (action, objectId, filter, start, count, sort, context) =>
            {
                Console.WriteLine("Server Browse: ObjectID=" + objectId + " Filter=" + filter + " StartingIndex=" + start + " RequestedCount=" + count + " SortCriteria=" + sort);
                return 0;
            };
            var serverBridge = new MediaServerEventBridge(server);
            server.SetDelegate(serverBridge);

            var avTransport = rendererData.GetService(ServiceTypeEnum.SERVICE_TYPE_AV_TRANSPORT);
            // Arguments follow the action name as name and value pairs: InstanceID is "0" and
            // Speed is "1".
            Invoke(controlPoint, avTransport, "Play", "InstanceID", "0", "Speed", "1");
            Invoke(controlPoint, rendererData.GetService(ServiceTypeEnum.SERVICE_TYPE_RENDERING_CONTROL), "SetVolume",
                "InstanceID", "0", "Channel", "Master", "DesiredVolume", "40");
            Invoke(controlPoint, serverData.GetService(ServiceTypeEnum.SERVICE_TYPE_CONTENT_DIRECTORY), "Browse",
                "ObjectID", "0", "BrowseFlag", "BrowseDirectChildren", "Filter", "*", "StartingIndex", "0", "RequestedCount", "10", "SortCriteria", "");
            controlPoint.SubscribeEvents(avTransport, IntPtr.Zero);
        }

        /// <summary>
        /// Creates the named action on the service, sets each name and value pair in order, then
        /// invokes it with no user data. The outcome arrives through the ActionResponse event.
        /// namesAndValues needs an even length, because an odd one makes namesAndValues[i + 1]
        /// throw IndexOutOfRangeException.
        /// </summary>
        private static void Invoke(ControlPoint controlPoint, Service service, string actionName, params string[] namesAndValues)
        {
            var action = controlPoint.CreateAction(service, actionName);
            // For Play, i = 0 sets InstanceID to "0", i = 2 sets Speed to "1", and i = 4 ends the
            // loop.
            for (var i = 0; i < namesAndValues.Length; i += 2)
            {
                action.SetArgumentValue(namesAndValues[i], namesAndValues[i + 1]);
            }
            controlPoint.InvokeAction(action, IntPtr.Zero);
        }

        /// <summary>
        /// Copies the NPT_String's UTF-8 chars into a managed string through MarshalString's
        /// implicit conversion.
        /// </summary>
        private static string Text(NPT_String value)
        {
            return new MarshalString(value.chars);
        }
    }
}
