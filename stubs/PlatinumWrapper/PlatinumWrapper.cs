// Stand-in for the native UPnP SDK and its mixed-mode wrapper: one process is the whole network, with no
// sockets. Devices and control points created here see each other at once, and an invoked action goes
// straight to the host of the device that owns it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

public static unsafe class PlatinumWrapper
{
    private delegate int Handler(PLT_ActionReference* action);

    private const int FAILURE = -1;

    private const string BrowseAndSearchArguments = " Filter:A_ARG_TYPE_Filter StartingIndex:A_ARG_TYPE_Index RequestedCount:A_ARG_TYPE_Count" +
        " SortCriteria:A_ARG_TYPE_SortCriteria >Result:A_ARG_TYPE_Result >NumberReturned:A_ARG_TYPE_Count" +
        " >TotalMatches:A_ARG_TYPE_Count >UpdateID:A_ARG_TYPE_UpdateID";

    // Each table is the service's name, then one line an action: its name and its arguments, each with the
    // state variable it relates to; '>' marks an output.
    private static readonly string[] AVTransport =
    {
        "AVTransport",
        "SetAVTransportURI InstanceID:A_ARG_TYPE_InstanceID CurrentURI:AVTransportURI CurrentURIMetaData:AVTransportURIMetaData",
        "Play InstanceID:A_ARG_TYPE_InstanceID Speed:TransportPlaySpeed",
        "Pause InstanceID:A_ARG_TYPE_InstanceID",
        "Stop InstanceID:A_ARG_TYPE_InstanceID",
        "Next InstanceID:A_ARG_TYPE_InstanceID",
        "Previous InstanceID:A_ARG_TYPE_InstanceID",
        "Seek InstanceID:A_ARG_TYPE_InstanceID Unit:A_ARG_TYPE_SeekMode Target:A_ARG_TYPE_SeekTarget",
        "SetPlayMode InstanceID:A_ARG_TYPE_InstanceID NewPlayMode:CurrentPlayMode"
    };

    private static readonly string[] RenderingControl =
    {
        "RenderingControl",
        "SetVolume InstanceID:A_ARG_TYPE_InstanceID Channel:A_ARG_TYPE_Channel DesiredVolume:Volume",
        "SetVolumeDB InstanceID:A_ARG_TYPE_InstanceID Channel:A_ARG_TYPE_Channel DesiredVolume:VolumeDB",
        "GetVolumeDBRange InstanceID:A_ARG_TYPE_InstanceID Channel:A_ARG_TYPE_Channel >MinValue:VolumeDB >MaxValue:VolumeDB",
        "SetMute InstanceID:A_ARG_TYPE_InstanceID Channel:A_ARG_TYPE_Channel DesiredMute:Mute"
    };

    private static readonly string[] ConnectionManager =
    {
        "ConnectionManager",
        "GetCurrentConnectionInfo ConnectionID:A_ARG_TYPE_ConnectionID >RcsID:A_ARG_TYPE_RcsID >AVTransportID:A_ARG_TYPE_AVTransportID" +
        " >ProtocolInfo:A_ARG_TYPE_ProtocolInfo >PeerConnectionManager:A_ARG_TYPE_ConnectionManager" +
        " >PeerConnectionID:A_ARG_TYPE_ConnectionID >Direction:A_ARG_TYPE_Direction >Status:A_ARG_TYPE_ConnectionStatus"
    };

    private static readonly string[] ContentDirectory =
    {
        "ContentDirectory",
        "Browse ObjectID:A_ARG_TYPE_ObjectID BrowseFlag:A_ARG_TYPE_BrowseFlag" + BrowseAndSearchArguments,
        "Search ContainerID:A_ARG_TYPE_ObjectID SearchCriteria:A_ARG_TYPE_SearchCriteria" + BrowseAndSearchArguments
    };

    private static readonly Dictionary<IntPtr, object> Objects = new Dictionary<IntPtr, object>();
    private static readonly List<Device> Devices = new List<Device>();
    private static readonly List<List<CtrlPointHost>> CtrlPoints = new List<List<CtrlPointHost>>();

    private static IntPtr Register(object target)
    {
        var pointer = Marshal.AllocHGlobal(1);
        Objects[pointer] = target;
        return pointer;
    }

    private static T Find<T>(void* pointer) where T : class
    {
        object found;
        return pointer != null && Objects.TryGetValue((IntPtr)pointer, out found) ? found as T : null;
    }

    private static string Text(void* chars)
    {
        if (chars == null)
        {
            return "";
        }
        var length = 0;
        while (((sbyte*)chars)[length] != 0)
        {
            length++;
        }
        return new string((sbyte*)chars, 0, length, Encoding.UTF8);
    }

    private static NPT_String Copy(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        var chars = (sbyte*)Marshal.AllocHGlobal(bytes.Length + 1);
        Marshal.Copy(bytes, 0, (IntPtr)chars, bytes.Length);
        chars[bytes.Length] = 0;
        return new NPT_String { chars = chars };
    }

    private static NPT_String* NewString(string text)
    {
        var str = (NPT_String*)Marshal.AllocHGlobal(sizeof(NPT_String));
        *str = Copy(text);
        return str;
    }

    private abstract class Native
    {
        public readonly IntPtr Pointer;

        protected Native()
        {
            Pointer = Register(this);
        }
    }

    private sealed class Device : Native
    {
        public readonly NPT_String* FriendlyName, Uuid, UrlBase, DescriptionUrl, PresentationUrl;
        public readonly NPT_HttpUrl* PresentationQueryUrl = (NPT_HttpUrl*)Marshal.AllocHGlobal(sizeof(NPT_HttpUrl));
        public readonly NPT_TimeStamp* ExpirationTime = (NPT_TimeStamp*)Marshal.AllocHGlobal(sizeof(NPT_TimeStamp));
        public readonly List<Service> Services;
        public Dictionary<string, Handler> Host;

        public Device(string friendlyName, string uuid, uint port, params string[][] tables)
        {
            var urlBase = "http://127.0.0.1:" + port + "/";
            FriendlyName = NewString(friendlyName);
            Uuid = NewString(uuid);
            UrlBase = NewString(urlBase);
            DescriptionUrl = NewString(urlBase + "description.xml");
            PresentationUrl = NewString("");
            // With no presentation URL of its own, the device is presented at its URL base.
            PresentationQueryUrl->url = *UrlBase;
            // The expiration is fixed at 1800 s after creation and stored in nanoseconds. For
            // example, created at t ms it is (t + 1,800,000) × 1,000,000 ns, which
            // NPT_TimeStamp__ToSeconds turns into t / 1000 + 1800 s. In the SDK, expiration
            // follows the lease time the device announces.
            ExpirationTime->nanoseconds = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 1800 * 1000L) * 1000000L;
            Services = tables.Select(table => new Service(this, urlBase, table)).ToList();

            Devices.Add(this);
            foreach (var host in CtrlPoints.SelectMany(hosts => hosts).ToList())
            {
                host.DeviceAdded(host.UserData, (PLT_DeviceDataReference*)Pointer);
            }
        }
    }

    private sealed class Service : Native
    {
        public readonly Device Device;
        public readonly string Id;
        public readonly NPT_String* ScpdUrl, EventSubUrl;
        public readonly List<StateVariable> Variables = new List<StateVariable>();
        public readonly IntPtr VariableList;
        public readonly List<ActionDesc> Actions;

        public Service(Device device, string urlBase, string[] table)
        {
            Device = device;
            Id = "urn:upnp-org:serviceId:" + table[0];
            ScpdUrl = NewString(urlBase + table[0] + "/scpd.xml");
            EventSubUrl = NewString(urlBase + table[0] + "/event");
            VariableList = Register(Variables);
            Actions = table.Skip(1).Select(line => new ActionDesc(this, line.Split(' '))).ToList();
        }
    }

    private sealed class StateVariable : Native
    {
        public readonly string Name;
        public readonly NPT_String* NativeName, Value = NewString("");

        public StateVariable(string name)
        {
            Name = name;
            NativeName = NewString(name);
        }
    }

    private sealed class ActionDesc : Native
    {
        public readonly Service Service;
        public readonly string Name;
        public readonly NPT_String* NativeName;
        public readonly List<ArgumentDesc> Arguments;

        public ActionDesc(Service service, string[] words)
        {
            Service = service;
            Name = words[0];
            NativeName = NewString(Name);
            Arguments = words.Skip(1).Select(word => new ArgumentDesc(service, word)).ToList();
        }
    }

    private sealed class ArgumentDesc : Native
    {
        public readonly string Name;
        public readonly NPT_String* NativeName, RelatedStateVariableName;
        public readonly bool IsOutput;
        public readonly StateVariable StateVariable;

        public ArgumentDesc(Service service, string word)
        {
            IsOutput = word[0] == '>';
            var parts = word.TrimStart('>').Split(':');
            Name = parts[0];
            NativeName = NewString(Name);
            RelatedStateVariableName = NewString(parts[1]);
            StateVariable = service.Variables.FirstOrDefault(variable => variable.Name == parts[1]);
            if (StateVariable == null)
            {
                StateVariable = new StateVariable(parts[1]);
                service.Variables.Add(StateVariable);
            }
        }
    }

    private sealed class ActionReference : Native
    {
        public readonly ActionDesc Description;
        public readonly Dictionary<string, NPT_String> Values;
        public int? ErrorCode;
        public string ErrorDescription;

        public ActionReference(ActionDesc description)
        {
            Description = description;
            Values = description.Arguments.ToDictionary(argument => argument.Name, argument => Copy(""));
        }
    }

    private sealed class CtrlPointHost : Native
    {
        public DDeviceAdded DeviceAdded;
        public DActionResponse ActionResponse;
        public DEventNotify EventNotify;
        public IntPtr UserData;
    }

    public static sbyte* NPT_String__GetChars(NPT_String* str)
    {
        return str->chars;
    }

    public static sbyte* NPT_String__GetChars(IntPtr str)
    {
        return NPT_String__GetChars((NPT_String*)str);
    }

    public static long NPT_TimeStamp__ToSeconds(NPT_TimeStamp* timeStamp)
    {
        return timeStamp->nanoseconds / 1000000000L;
    }

    public static PLT_ArgumentDesc* PLT_ActionDesc__GetArgumentDesc(PLT_ActionDesc* action, string name)
    {
        var argument = Find<ActionDesc>(action).Arguments.FirstOrDefault(candidate => candidate.Name == name);
        return argument == null ? null : (PLT_ArgumentDesc*)argument.Pointer;
    }

    public static PLT_Service* PLT_ActionDesc__GetService(PLT_ActionDesc* action)
    {
        return (PLT_Service*)Find<ActionDesc>(action).Service.Pointer;
    }

    public static NPT_String* PLT_ActionDesc__GetName(PLT_ActionDesc* action)
    {
        return Find<ActionDesc>(action).NativeName;
    }

    public static PLT_ActionDesc* PLT_Action__GetActionDesc(PLT_ActionReference* action)
    {
        return (PLT_ActionDesc*)Find<ActionReference>(action).Description.Pointer;
    }

    public static void PLT_Action__SetError(PLT_ActionReference* action, int code, void* description)
    {
        var failed = Find<ActionReference>(action);
        failed.ErrorCode = code;
        failed.ErrorDescription = Text(description);
    }

    public static int PLT_Action__SetArgumentValue(PLT_ActionReference* action, void* name, void* value)
    {
        var values = Find<ActionReference>(action).Values;
        var key = Text(name);
        if (!values.ContainsKey(key))
        {
            return FAILURE;
        }
        values[key] = Copy(Text(value));
        return 0;
    }

    public static sbyte* PLT_Action__GetArgumentValue(PLT_ActionReference* action, void* name)
    {
        return ArgumentValue(action, Text(name));
    }

    private static sbyte* ArgumentValue(PLT_ActionReference* action, string name)
    {
        NPT_String value;
        return Find<ActionReference>(action).Values.TryGetValue(name, out value) ? value.chars : null;
    }

    private static uint ArgumentNumber(PLT_ActionReference* action, string name)
    {
        uint number;
        uint.TryParse(Text(ArgumentValue(action, name)), out number);
        return number;
    }

    public static NPT_String* PLT_ArgumentDesc__GetName(PLT_ArgumentDesc* argument)
    {
        return Find<ArgumentDesc>(argument).NativeName;
    }

    public static NPT_String* PLT_ArgumentDesc__GetRelatedStateVariableName(PLT_ArgumentDesc* argument)
    {
        return Find<ArgumentDesc>(argument).RelatedStateVariableName;
    }

    public static bool PLT_ArgumentDesc__IsOutput(PLT_ArgumentDesc* argument)
    {
        return Find<ArgumentDesc>(argument).IsOutput;
    }

    public static PLT_StateVariable* PLT_ArgumentDesc__GetStateVariable(PLT_ArgumentDesc* argument)
    {
        return (PLT_StateVariable*)Find<ArgumentDesc>(argument).StateVariable.Pointer;
    }

    public static NPT_String* PLT_StateVariable__GetName(PLT_StateVariable* variable)
    {
        return Find<StateVariable>(variable).NativeName;
    }

    public static NPT_String* PLT_StateVariable__GetValue(PLT_StateVariable* variable)
    {
        return Find<StateVariable>(variable).Value;
    }

    public static int PLT_StateVariableList__GetItemCount(PLT_StateVariableList* list)
    {
        return Find<List<StateVariable>>(list).Count;
    }

    public static PLT_StateVariable* PLT_StateVariableList__GetItem(PLT_StateVariableList* list, int index)
    {
        return (PLT_StateVariable*)Find<List<StateVariable>>(list)[index].Pointer;
    }

    public static IntPtr PLT_Service__GetSCPDURL(PLT_Service* service)
    {
        return (IntPtr)Find<Service>(service).ScpdUrl;
    }

    public static IntPtr PLT_Service__GetEventSubURL(PLT_Service* service)
    {
        return (IntPtr)Find<Service>(service).EventSubUrl;
    }

    /// <summary>
    /// searchCriteria is ignored, and the control point is told of every device in the process. The
    /// SDK's control point searches the network with it.
    /// </summary>
    public static PLT_CtrlPoint* PLT_CtrlPoint__Create(string searchCriteria)
    {
        var hosts = new List<CtrlPointHost>();
        CtrlPoints.Add(hosts);
        return (PLT_CtrlPoint*)Register(hosts);
    }

    public static IntPtr CreateClrCtrlPointHost(DDeviceAdded deviceAdded, DDeviceRemoved deviceRemoved,
        DActionResponse actionResponse, DEventNotify eventNotify, IntPtr userData)
    {
        // No DeviceRemoved callback is kept, so a control point is never told that a device left.
        // The SDK reports removal when a device says goodbye or its lease runs out.
        var host = new CtrlPointHost
        {
            DeviceAdded = deviceAdded,
            ActionResponse = actionResponse,
            EventNotify = eventNotify,
            UserData = userData
        };
        return host.Pointer;
    }

    public static int PLT_CtrlPoint__AddCtrlPointDelegate(PLT_CtrlPoint* ctrlPoint, PLT_CtrlPointDelegate* host)
    {
        var added = Find<CtrlPointHost>(host);
        Find<List<CtrlPointHost>>(ctrlPoint).Add(added);
        foreach (var device in Devices.ToList())
        {
            // A newly added delegate is told at once, on the caller's thread, of every existing
            // device. The SDK learns of devices from search responses and announcements on the
            // network.
            added.DeviceAdded(added.UserData, (PLT_DeviceDataReference*)device.Pointer);
        }
        return 0;
    }

    public static int PLT_CtrlPoint__RemoveCtrlPointDelegate(PLT_CtrlPoint* ctrlPoint, PLT_CtrlPointDelegate* host)
    {
        return Find<List<CtrlPointHost>>(ctrlPoint).Remove(Find<CtrlPointHost>(host)) ? 0 : FAILURE;
    }

    public static PLT_ActionReference* PLT_CtrlPoint__CreateAction(PLT_CtrlPoint* ctrlPoint, PLT_Service* service, void* actionName)
    {
        var name = Text(actionName);
        var description = Find<Service>(service).Actions.FirstOrDefault(candidate => candidate.Name == name);
        return description == null ? null : (PLT_ActionReference*)new ActionReference(description).Pointer;
    }

    public static int PLT_CtrlPoint__InvokeAction(PLT_CtrlPoint* ctrlPoint, PLT_ActionReference* action, void* userdata)
    {
        var invoked = Find<ActionReference>(action);
        if (invoked == null)
        {
            return FAILURE;
        }
        // The server's Browse reaches one of two handlers, chosen by its BrowseFlag.
        var name = invoked.Description.Name;
        var handlerName = name == "Browse" ? Text(ArgumentValue(action, "BrowseFlag")) : name;
        var host = invoked.Description.Service.Device.Host;
        Handler handler = null;
        // The handler runs and every listener's ActionResponse fires before this call returns, on
        // the caller's thread. The SDK sends the request over HTTP and reports the response later
        // from its own thread.
        var result = host != null && host.TryGetValue(handlerName, out handler) ? handler(action) : FAILURE;
        if (invoked.ErrorCode.HasValue)
        {
            result = FAILURE;
        }
        foreach (var listener in Find<List<CtrlPointHost>>(ctrlPoint).ToList())
        {
            listener.ActionResponse(listener.UserData, result, action, userdata);
        }
        return 0;
    }

    public static int PLT_CtrlPoint__SubscribeEvents(PLT_CtrlPoint* ctrlPoint, PLT_Service* service, void* userdata)
    {
        var subscribed = Find<Service>(service);
        if (subscribed == null)
        {
            return FAILURE;
        }
        foreach (var listener in Find<List<CtrlPointHost>>(ctrlPoint).ToList())
        {
            // Every state variable of the service is reported at once, each with an empty value,
            // including variables used only as argument types. The SDK sends a SUBSCRIBE request
            // and reports the device's initial event, which carries only evented variables.
            listener.EventNotify(listener.UserData, service, (PLT_StateVariableList*)subscribed.VariableList);
        }
        return 0;
    }

    public static PLT_DeviceData* PLT_DeviceDataReference__AsPointer(PLT_DeviceDataReference* reference)
    {
        return (PLT_DeviceData*)reference;
    }

    public static NPT_String* PLT_DeviceData__GetFriendlyName(PLT_DeviceData* device)
    {
        return Find<Device>(device).FriendlyName;
    }

    public static NPT_String* PLT_DeviceData__GetUUID(PLT_DeviceData* device)
    {
        return Find<Device>(device).Uuid;
    }

    public static string GetUUIDFromDeviceData(PLT_DeviceData* device)
    {
        return Text(Find<Device>(device).Uuid->chars);
    }

    public static NPT_String* PLT_DeviceData__GetURLBase(PLT_DeviceData* device)
    {
        return Find<Device>(device).UrlBase;
    }

    public static NPT_String* PLT_DeviceData__GetPresentationURL(PLT_DeviceData* device)
    {
        return Find<Device>(device).PresentationUrl;
    }

    public static NPT_String* PLT_DeviceData__GetDescriptionURL(PLT_DeviceData* device)
    {
        return Find<Device>(device).DescriptionUrl;
    }

    public static NPT_TimeStamp* PLT_DeviceData__GetExpirationTime(PLT_DeviceData* device)
    {
        return Find<Device>(device).ExpirationTime;
    }

    public static NPT_HttpUrl* PLT_DeviceData__GetPresentationQueryUrl(PLT_DeviceData* device)
    {
        return Find<Device>(device).PresentationQueryUrl;
    }

    public static PLT_Service* PLT_DeviceData__GetService(PLT_DeviceData* device, string serviceId)
    {
        var service = Find<Device>(device).Services.FirstOrDefault(candidate => candidate.Id == serviceId);
        return service == null ? null : (PLT_Service*)service.Pointer;
    }

    /// <summary>
    /// showIp and portRebind are ignored, and port only forms the URL base. In the SDK, showIp adds
    /// the host's IP address to the friendly name.
    /// </summary>
    public static PLT_MediaRenderer* PLT_MediaRenderer__Create(string friendlyName, bool showIp, string uuid, uint port, bool portRebind)
    {
        return (PLT_MediaRenderer*)new Device(friendlyName, uuid, port, AVTransport, RenderingControl, ConnectionManager).Pointer;
    }

    public static IntPtr CreateClrMediaRendererHost(DGetCurrentConnectionInfo getCurrentConnectionInfo, DNext next, DPause pause,
        DPlay play, DPrevious previous, DSeek seek, DStop stop, DSetAVTransportURI setAVTransportURI, DSetPlayMode setPlayMode,
        DSetVolume setVolume, DSetVolumeDB setVolumeDB, DGetVolumeDBRange getVolumeDBRange, DSetMute setMute, IntPtr userData)
    {
        return Register(new Dictionary<string, Handler>
        {
            { "GetCurrentConnectionInfo", action => getCurrentConnectionInfo(userData, action) },
            { "Next", action => next(userData, action) },
            { "Pause", action => pause(userData, action) },
            { "Play", action => play(userData, action) },
            { "Previous", action => previous(userData, action) },
            { "Seek", action => seek(userData, action) },
            { "Stop", action => stop(userData, action) },
            { "SetAVTransportURI", action => setAVTransportURI(userData, action) },
            { "SetPlayMode", action => setPlayMode(userData, action) },
            { "SetVolume", action => setVolume(userData, action) },
            { "SetVolumeDB", action => setVolumeDB(userData, action) },
            { "GetVolumeDBRange", action => getVolumeDBRange(userData, action) },
            { "SetMute", action => setMute(userData, action) }
        });
    }

    public static void PLT_MediaRenderer__SetDelegate(PLT_MediaRenderer* renderer, PLT_MediaRendererDelegate* host)
    {
        Find<Device>(renderer).Host = Find<Dictionary<string, Handler>>(host);
    }

    public static PLT_MediaServer* PLT_MediaServer__Create(string friendlyName, bool showIp, string uuid, uint port, bool portRebind)
    {
        // As with the renderer, showIp and portRebind are ignored and nothing listens on port.
        return (PLT_MediaServer*)new Device(friendlyName, uuid, port, ContentDirectory, ConnectionManager).Pointer;
    }

    public static IntPtr CreateClrMediaServerHost(DBrowseMetadata browseMetadata, DBrowseDirectChildren browseDirectChildren,
        DSearchContainer searchContainer, IntPtr userData)
    {
        return Register(new Dictionary<string, Handler>
        {
            {
                "BrowseMetadata", action => browseMetadata(userData, action, ArgumentValue(action, "ObjectID"),
                    ArgumentValue(action, "Filter"), ArgumentNumber(action, "StartingIndex"),
                    ArgumentNumber(action, "RequestedCount"), ArgumentValue(action, "SortCriteria"), null)
            },
            {
                "BrowseDirectChildren", action => browseDirectChildren(userData, action, ArgumentValue(action, "ObjectID"),
                    ArgumentValue(action, "Filter"), ArgumentNumber(action, "StartingIndex"),
                    ArgumentNumber(action, "RequestedCount"), ArgumentValue(action, "SortCriteria"), null)
            },
            {
                "Search", action => searchContainer(userData, action, ArgumentValue(action, "ContainerID"),
                    ArgumentValue(action, "SearchCriteria"), ArgumentValue(action, "Filter"),
                    ArgumentNumber(action, "StartingIndex"), ArgumentNumber(action, "RequestedCount"),
                    ArgumentValue(action, "SortCriteria"), null)
            }
        });
    }

    public static void PLT_MediaServer__SetDelegate(PLT_MediaServer* server, PLT_MediaServerDelegate* host)
    {
        Find<Device>(server).Host = Find<Dictionary<string, Handler>>(host);
    }

    public static void PLT_PersonRoles__Add(PLT_PersonRoles* roles, PLT_PersonRole* role)
    {
        var items = (PLT_PersonRole*)Marshal.AllocHGlobal(sizeof(PLT_PersonRole) * (roles->count + 1));
        for (var i = 0; i < roles->count; i++)
        {
            items[i] = roles->Item[i];
        }
        items[roles->count++] = new PLT_PersonRole { name = Copy(Text(role->name.chars)), role = Copy(Text(role->role.chars)) };
        roles->Item = items;
    }

    public static PLT_ProtocolInfo* PLT_ProtocolInfo__CreateProtocolInfo(NPT_String* from)
    {
        var info = (PLT_ProtocolInfo*)Marshal.AllocHGlobal(sizeof(PLT_ProtocolInfo));
        info->text = Copy(Text(from->chars));
        return info;
    }
}
