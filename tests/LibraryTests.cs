/*
 * Exercises the Platinum wrappers inside one process. Each test announces a media renderer or
 * server and expects the shared ControlPoint to have put it in found by the time the device's
 * constructor returns. ControlPoint events reach the tests only through the
 * ControlPointEventBridge registered in the constructor: DeviceAdded fills found by UUID, and
 * ActionResponse appends each result's error to responses. Tests therefore call InvokeAction or
 * SubscribeEvents and then read those collections. Device-side behaviour is observed through
 * On...Delegate properties after each device gets its event bridge, and the last test reads
 * hand-built native structs through the Native and Text helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using msclr.interop;
using Platinum;
using Xunit;
using Action = Platinum.Action;

namespace Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with its own control point,
    /// an empty found map and an empty responses list.
    /// </summary>
    public unsafe class LibraryTests
    {
        private readonly ControlPoint controlPoint = new ControlPoint();
        private readonly ControlPointEventBridge bridge;
        /// <summary>
        /// Devices keyed by the UUID text the control point reported; the indexer assignment means
        /// a repeated UUID replaces the earlier entry.
        /// </summary>
        private readonly Dictionary<string, DeviceData> found = new Dictionary<string, DeviceData>();
        /// <summary>
        /// One entry per action response in arrival order; a null entry means that action
        /// succeeded, as the success tests assert.
        /// </summary>
        private readonly List<NeptuneException> responses = new List<NeptuneException>();

        public LibraryTests()
        {
            bridge = new ControlPointEventBridge(controlPoint);
            controlPoint.DeviceAdded += device => found[Text(device.Uuid())] = device;
            controlPoint.ActionResponse += (error, action) => responses.Add(error);
            // The handlers are attached before the bridge is registered, so anything the bridge
            // delivers from here on already lands in found and responses.
            controlPoint.AddCtrlPointDelegate(bridge);
        }

        [Fact]
        public void ControlPointFindsDevicesUntilItsBridgeIsRemoved()
        {
            // A fresh GUID keeps this device's key distinct from any other device the control
            // point sees.
            var renderer = Guid.NewGuid().ToString();
            new MediaRenderer("Living room", renderer, 1900);
            Assert.Equal("Living room", Text(found[renderer].FriendlyName()));

            // Removing the registered bridge returns null on success, and while it is detached the
            // server announced next is not recorded.
            Assert.Null(controlPoint.RemoveCtrlPointDelegate(bridge));
            var server = Guid.NewGuid().ToString();
            new MediaServer("Library", server, 1901);
            Assert.False(found.ContainsKey(server));
            // Removing the same bridge a second time returns an error instead of null.
            Assert.NotNull(controlPoint.RemoveCtrlPointDelegate(bridge));

            // Re-adding the bridge delivers the server announced while it was detached, so it is
            // in found as soon as the call returns.
            Assert.Null(controlPoint.AddCtrlPointDelegate(bridge));
            Assert.True(found.ContainsKey(server));
        }

        [Fact]
        public void DeviceDataDescribesTheDeviceAndFindsItsServices()
        {
            // A raw native host whose callback stores the device's PLT_DeviceData pointer is
            // registered on a separate native control point. Only the first callback is supplied,
            // and the pointer is read back at the end of the test.
            PLT_DeviceData* data = null;
            var host = PlatinumWrapper.CreateClrCtrlPointHost((userData, reference) =>
            {
                data = PlatinumWrapper.PLT_DeviceDataReference__AsPointer(reference);
                return 0;
            }, null, null, null, IntPtr.Zero);
            PlatinumWrapper.PLT_CtrlPoint__AddCtrlPointDelegate(PlatinumWrapper.PLT_CtrlPoint__Create(""), (PLT_CtrlPointDelegate*)host);
            var uuid = Guid.NewGuid().ToString();
            new MediaServer("Library", uuid, 8200);
            // The device object comes from the managed control point's found map, not from the raw
            // host.
            var device = found[uuid];

            Assert.Equal(uuid, Text(device.Uuid()));
            Assert.Equal("http://127.0.0.1:8200/", Text(device.URLBase()));
            Assert.StartsWith("http://127.0.0.1:8200/", Text(device.ResolvedURLBase()));
            Assert.Equal("", Text(device.PresentationURL()));
            // The expiration converts to Unix seconds and must fall 1790 to 1800 seconds after the
            // current UTC time; for example, now plus 1795 passes. The TimeSpan conversion must
            // give the same whole seconds.
            var expiration = DeviceData.SecondsFromTimestamp(device.ExpirationTime());
            Assert.InRange(expiration - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 1790, 1800);
            Assert.Equal(expiration, (long)DeviceData.TimeSpanFromTimestamp(device.ExpirationTime()).TotalSeconds);
            var directory = device.GetService(ServiceTypeEnum.SERVICE_TYPE_CONTENT_DIRECTORY);
            Assert.StartsWith("http://127.0.0.1:8200/", directory.ScpdUrl);
            Assert.StartsWith("http://127.0.0.1:8200/", directory.EventSubUrl);
            // A service type the server does not offer comes back as null.
            Assert.Null(device.GetService(ServiceTypeEnum.SERVICE_TYPE_AV_TRANSPORT));
            // Wrapping the raw pointer yields the same UUID, so the raw host's callback has fired
            // for this server by now.
            Assert.Equal(uuid, new DeviceContainer(data).Uuid());
        }

        [Fact]
        public void InvokedActionReachesTheRendererAndItsResponseCarriesTheOutputs()
        {
            DeviceData device;
            var renderer = NewRenderer(out device);
            string channel = null;
            // Runs on the renderer side: it records the Channel input and sets the MinValue output
            // that the response must carry back.
            renderer.OnGetVolumeDBRangeDelegate = action =>
            {
                channel = action.GetArgumentValue("Channel");
                action.SetArgumentValue("MinValue", "-60");
                return 0;
            };
            Action response = null;
            // A second handler keeps the last response action, while the constructor's handler
            // still records its error.
            controlPoint.ActionResponse += (error, action) => response = action;
            var rendering = device.GetService(ServiceTypeEnum.SERVICE_TYPE_RENDERING_CONTROL);
            var invoked = controlPoint.CreateAction(rendering, "GetVolumeDBRange");

            // The description is built from the service's SCPD: MinValue is an output tied to the
            // VolumeDB state variable, while Channel is an input.
            var description = invoked.ActionDescription;
            Assert.Equal("GetVolumeDBRange", description.Name);
            Assert.Equal(rendering.ScpdUrl, description.Service.ScpdUrl);
            var minValue = description.GetArgument("MinValue");
            Assert.Equal("MinValue", minValue.Name);
            Assert.Equal("VolumeDB", minValue.RelatedStateVariable);
            Assert.Equal("VolumeDB", minValue.StateVariable.Name);
            Assert.True(minValue.IsOutput);
            Assert.False(description.GetArgument("Channel").IsOutput);

            Assert.Null(invoked.SetArgumentValue("Channel", "Master"));
            // The invoke completes synchronously. When it returns null, the handler has already
            // run and exactly one response with a null error has arrived.
            Assert.Null(controlPoint.InvokeAction(invoked, IntPtr.Zero));
            Assert.Equal("Master", channel);
            Assert.Equal(new NeptuneException[] { null }, responses);
            Assert.Equal("-60", response.GetArgumentValue("MinValue"));
        }

        [Fact]
        public void ActionFailuresComeBackAsNeptuneExceptions()
        {
            DeviceData device;
            var renderer = NewRenderer(out device);
            renderer.OnStopDelegate = action =>
            {
                action.SetError(701, "Transition not available");
                return 0;
            };
            var avTransport = device.GetService(ServiceTypeEnum.SERVICE_TYPE_AV_TRANSPORT);

            // Eject is not an action this service offers, so the invoke fails at once; the Single
            // check below shows it added no response.
            Assert.NotNull(controlPoint.InvokeAction(controlPoint.CreateAction(avTransport, "Eject"), IntPtr.Zero));
            var stop = controlPoint.CreateAction(avTransport, "Stop");
            // Setting an argument that Stop does not accept returns an error instead of null.
            Assert.NotNull(stop.SetArgumentValue("DesiredVolume", "10"));
            // The invoke itself succeeds. The handler's SetError with 701 comes back as the only
            // response, whose error carries the generic FAILURE code rather than 701.
            Assert.Null(controlPoint.InvokeAction(stop, IntPtr.Zero));
            Assert.Equal((int)NeptuneException.Result.FAILURE, responses.Single().ResultCode);
        }

        [Fact]
        public void SubscribingReportsTheServiceAndItsStateVariables()
        {
            DeviceData device;
            NewRenderer(out device);
            var rendering = device.GetService(ServiceTypeEnum.SERVICE_TYPE_RENDERING_CONTROL);
            Service notified = null;
            List<StateVariable> variables = null;
            controlPoint.EventNotify += (service, vars) =>
            {
                notified = service;
                variables = vars.ToList();
            };

            // Subscribing raises EventNotify before the call returns, with the rendering service
            // and its five state variables in this order, each value still empty.
            Assert.Null(controlPoint.SubscribeEvents(rendering, IntPtr.Zero));
            Assert.Equal(rendering.EventSubUrl, notified.EventSubUrl);
            Assert.Equal(new[] { "A_ARG_TYPE_InstanceID", "A_ARG_TYPE_Channel", "Volume", "VolumeDB", "Mute" }, variables.Select(variable => variable.Name));
            Assert.All(variables, variable => Assert.Equal("", variable.Value));
        }

        [Fact]
        public void EachRendererActionReachesItsOwnHandler()
        {
            DeviceData device;
            var renderer = NewRenderer(out device);
            var reached = new List<string>();
            // Builds one handler per action that records its own name, or "X got Y" when action Y
            // reaches X's handler, so a miswired delegate shows up as a mismatched entry.
            Func<string, Func<Action, int>> handler = name => action =>
            {
                reached.Add(name + (name == action.ActionDescription.Name ? "" : " got " + action.ActionDescription.Name));
                return 0;
            };
            renderer.OnSetAVTransportURIDelegate = handler("SetAVTransportURI");
            renderer.OnPlayDelegate = handler("Play");
            renderer.OnPauseDelegate = handler("Pause");
            renderer.OnStopDelegate = handler("Stop");
            renderer.OnNextDelegate = handler("Next");
            renderer.OnPreviousDelegate = handler("Previous");
            renderer.OnSeekDelegate = handler("Seek");
            renderer.OnSetPlayModeDelegate = handler("SetPlayMode");
            renderer.OnSetVolumeDelegate = handler("SetVolume");
            renderer.OnSetVolumeDBDelegate = handler("SetVolumeDB");
            renderer.OnGetVolumeDBRangeDelegate = handler("GetVolumeDBRange");
            renderer.OnSetMuteDelegate = handler("SetMute");
            renderer.OnGetCurrentConnectionInfoDelegate = handler("GetCurrentConnectionInfo");
            // Thirteen actions across three services. The loop and the final comparison both
            // enumerate this same dictionary, so its enumeration order defines the expected order.
            var actions = new Dictionary<ServiceTypeEnum, string[]>
            {
                { ServiceTypeEnum.SERVICE_TYPE_AV_TRANSPORT, new[] { "SetAVTransportURI", "Play", "Pause", "Stop", "Next", "Previous", "Seek", "SetPlayMode" } },
                { ServiceTypeEnum.SERVICE_TYPE_RENDERING_CONTROL, new[] { "SetVolume", "SetVolumeDB", "GetVolumeDBRange", "SetMute" } },
                { ServiceTypeEnum.SERVICE_TYPE_CONNECTION_MANAGER, new[] { "GetCurrentConnectionInfo" } }
            };

            foreach (var service in actions)
            {
                foreach (var name in service.Value)
                {
                    Invoke(device.GetService(service.Key), name);
                }
            }

            Assert.Equal(actions.SelectMany(service => service.Value), reached);
            // 8 + 4 + 1 = 13 invocations, each of which must produce a response with a null error.
            Assert.Equal(13, responses.Count(error => error == null));
        }

        [Fact]
        public void BrowseAndSearchReachTheServerHandlersWithTheirArguments()
        {
            var uuid = Guid.NewGuid().ToString();
            var server = new MediaServer("Library", uuid, 8200);
            // The event bridge routes the server's Browse and Search calls to the delegate
            // properties set below.
            server.SetDelegate(new MediaServerEventBridge(server));
            var calls = new List<string>();
            // Factory for Browse handlers that record label, object id, filter, start, count and
            // sort joined by "|"; start and count arrive as ints parsed from the string arguments.
            Func<string, Func<Action, string, string, int, int, string, HttpRequestContext, int>> browse = label =>
                (action, id, filter, start, count, sort, context) =>
                {
                    calls.Add(string.Join("|", label, id, filter, start, count, sort));
                    return 0;
                };
            server.OnBrowseMetadataDelegate = browse("metadata");
            server.OnBrowseDirectChildrenDelegate = browse("children");
            server.OnSearchContainerDelegate = (action, id, criteria, filter, start, count, sort, context) =>
            {
                calls.Add(string.Join("|", "search", id, criteria, filter, start, count, sort));
                return 0;
            };
            var directory = found[uuid].GetService(ServiceTypeEnum.SERVICE_TYPE_CONTENT_DIRECTORY);

            // No SortCriteria is set here, so the recorded sort is empty and the expected entry
            // ends with "|".
            Invoke(directory, "Browse", "ObjectID", "0", "BrowseFlag", "BrowseMetadata", "Filter", "*", "StartingIndex", "0", "RequestedCount", "1");
            Invoke(directory, "Browse", "ObjectID", "music", "BrowseFlag", "BrowseDirectChildren", "Filter", "dc:title",
                "StartingIndex", "5", "RequestedCount", "20", "SortCriteria", "+dc:title");
            // Search reaches its own handler with ContainerID as the id, and the criteria pass
            // through unchanged, quotes included.
            Invoke(directory, "Search", "ContainerID", "music", "SearchCriteria", "upnp:artist = \"Miles Davis\"", "Filter", "*",
                "StartingIndex", "0", "RequestedCount", "50", "SortCriteria", "-dc:date");

            Assert.Equal(new[]
            {
                "metadata|0|*|0|1|",
                "children|music|dc:title|5|20|+dc:title",
                "search|music|upnp:artist = \"Miles Davis\"|*|0|50|-dc:date"
            }, calls);
        }

        [Fact]
        public void DidlHelpersReadTheNativeStructs()
        {
            // The native strings must stay alive for the whole block because the structs built
            // below point straight at their memory.
            using (var musicTrack = new EvtaroNativeString("object.item.audioItem.musicTrack"))
            using (var miles = new EvtaroNativeString("Miles Davis"))
            using (var trumpet = new EvtaroNativeString("trumpet"))
            using (var coltrane = new EvtaroNativeString("John Coltrane"))
            using (var producer = new EvtaroNativeString("Teo Macero"))
            {
                // Fields left unset stay zeroed: the object class has no include-derived value,
                // the second person has no role, and producer is the only people field set.
                var objectClass = new PLT_ObjectClass { name = Native(musicTrack) };
                var first = new PLT_PersonRole { name = Native(miles), role = Native(trumpet) };
                var second = new PLT_PersonRole { name = Native(coltrane) };
                var people = new PLT_PeopleInfo { producer = Native(producer) };
                var info = new PeopleInfo(&people);
                // Each SetArtist call adds to the artist list, so after two calls Artist() points
                // to an array whose index 1 is the second person.
                info.SetArtist(&first);
                info.SetArtist(&second);

                Assert.Equal("object.item.audioItem.musicTrack", new ObjectClass(&objectClass).Name());
                Assert.Equal("", new ObjectClass(&objectClass).IncludeDerived());
                Assert.Equal("trumpet", Text(new PersonRole(&first).Role()));
                Assert.Equal("Miles Davis", Text(new PersonRole(info.Artist()).Name()));
                Assert.Equal("John Coltrane", Text(info.Artist()[1].name));
                // Unset fields read back differently: Actor() gives a null pointer, while
                // Director() gives an empty string.
                Assert.True(info.Actor() == null);
                Assert.Equal("Teo Macero", info.Producer());
                Assert.Equal("", info.Director());
            }
        }

        /// <summary>
        /// Announces a renderer with a fresh UUID on port 1900, attaches its event bridge, and
        /// returns it together with the device the control point recorded. The lookup throws
        /// KeyNotFoundException if the announcement has not arrived.
        /// </summary>
        private MediaRenderer NewRenderer(out DeviceData device)
        {
            var uuid = Guid.NewGuid().ToString();
            var renderer = new MediaRenderer("Living room", uuid, 1900);
            renderer.SetDelegate(new MediaRendererEventBridge(renderer));
            device = found[uuid];
            return renderer;
        }

        /// <summary>
        /// Arguments come as name/value pairs; for example, ("ObjectID", "0", "Filter", "*") sets
        /// two arguments, while an odd count throws IndexOutOfRangeException on the last name.
        /// Results are ignored, so failures show only in responses or in handlers that never run.
        /// </summary>
        private void Invoke(Service service, string actionName, params string[] namesAndValues)
        {
            var action = controlPoint.CreateAction(service, actionName);
            for (var i = 0; i < namesAndValues.Length; i += 2)
            {
                action.SetArgumentValue(namesAndValues[i], namesAndValues[i + 1]);
            }
            controlPoint.InvokeAction(action, IntPtr.Zero);
        }

        private static NPT_String Native(EvtaroNativeString text)
        {
            // The struct points at the native buffer without copying it, so it is valid only until
            // text is disposed.
            return new NPT_String { chars = (sbyte*)text.NativePointer };
        }

        private static string Text(NPT_String value)
        {
            // Relies on MarshalString's conversion to string to turn the native chars into a
            // managed string.
            return new MarshalString(value.chars);
        }
    }
}
