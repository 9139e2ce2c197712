/*
 * Wraps the native UPnP library (Platinum, built on Neptune) in managed classes that each hold a
 * raw native pointer. Outgoing calls pin the wrapper's pointer field where needed, turn managed
 * strings into temporary native strings, call into PlatinumWrapper, and turn Neptune result codes
 * into a returned NeptuneException, or null on success. Incoming native callbacks run through the
 * bridge classes. Each bridge stores its delegates in fields and registers them with a native host
 * together with a GCHandle to the managed owner. On each callback it recovers that owner from the
 * handle and forwards the call as wrapper objects. An owner (ControlPoint, MediaServer,
 * MediaRenderer) has to exist before its bridge is built, and a control point's bridge has to
 * exist before AddCtrlPointDelegate is called with it.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using log4net;
using msclr.interop;

namespace Platinum
{
    #region ActionDescription

    /// <summary>
    /// Read-only view of a native action description; it never frees the pointer and caches
    /// nothing, so every property goes back to native code on each access.
    /// </summary>
    public unsafe class ActionDescription
    {
        /// <summary>
        /// Borrowed pointer supplied by the caller, typically from Action.ActionDescription.
        /// </summary>
        private readonly PLT_ActionDesc* nativePtr;

        public ActionDescription(PLT_ActionDesc* ptr)
        {
            nativePtr = ptr;
        }

        /// <summary>
        /// The name lives as a native string only for the duration of the call; the returned
        /// pointer is wrapped as is, with no null test, unlike the Service and StateVariable
        /// properties.
        /// </summary>
        public ActionArgumentDescription GetArgument(string name)
        {
            return new ActionArgumentDescription(
                PlatinumWrapper.PLT_ActionDesc__GetArgumentDesc(
                    nativePtr,
                    new MarshalString(name)));
        }

        /// <summary>
        /// A null native service becomes null here rather than a wrapper around a null pointer.
        /// </summary>
        public Service Service
        {
            get
            {
                var service = PlatinumWrapper.PLT_ActionDesc__GetService(nativePtr);
                return service != null ? new Service(service) : null;
            }
        }

        /// <summary>
        /// Reads the NPT_String held by the description, takes its character buffer and converts it
        /// through MarshalString, whose conversion to string produces the returned value.
        /// </summary>
        public string Name
        {
            get
            {
                NPT_String* name = PlatinumWrapper.PLT_ActionDesc__GetName(nativePtr);
                return new MarshalString(PlatinumWrapper.NPT_String__GetChars(name));
            }
        }
    }

    #endregion
    #region Action

    /// <summary>
    /// Wraps a native action reference; the same type is used for actions the control point creates
    /// and invokes and for incoming requests that the server and renderer bridges hand to user
    /// handlers.
    /// </summary>
    public unsafe class Action
    {
        /// <summary>
        /// Not readonly: the fixed statements below take the address of this field, pinning this
        /// object so the field stays put while native code runs.
        /// </summary>
        private PLT_ActionReference* nativePtr;

        public Action(PLT_ActionReference* ptr)
        {
            nativePtr = ptr;
        }

        /// <summary>
        /// Raw pointer for ControlPoint.InvokeAction, which passes it straight to native code.
        /// </summary>
        internal PLT_ActionReference* NativePointer { get { return nativePtr; } }

        //PLT_ActionDesc& GetActionDesc() const 
        public ActionDescription ActionDescription
        {
            // Each access creates a new ActionDescription wrapper around the pointer returned for
            // the current action.
            get
            {
                fixed (PLT_ActionReference** ptr = &nativePtr)
                {
                    return new ActionDescription(PlatinumWrapper.PLT_Action__GetActionDesc(*ptr));
                }
            }
        }
        
        //void SetError(int code, const char* description)
        public void SetError(int code, string description)
        {
            // The native copy of the description is released when the using block ends, which is
            // after PLT_Action__SetError has returned.
            fixed (PLT_ActionReference** ptr = &nativePtr)
            {
                using (var descStr = new EvtaroNativeString(description))
                {
                    PlatinumWrapper.PLT_Action__SetError(*ptr, code, descStr.NativePointer.ToPointer());
                } 
            }
        }

        //NPT_Result SetArgumentValue(const char* name, const char* value)
        public NeptuneException SetArgumentValue(string name, string value)
        {
            // Failure is reported as a returned NeptuneException, not thrown; callers get null on
            // success and must test the return value themselves.
            fixed (PLT_ActionReference** ptr = &nativePtr)
            {
                using (var nameStr = new EvtaroNativeString(name))
                using (var valStr = new EvtaroNativeString(value))
                {
                    // Both native strings stay alive across this call and are disposed in reverse
                    // order once the result has been read.
                    int result = PlatinumWrapper.PLT_Action__SetArgumentValue(
                        *ptr, nameStr.NativePointer.ToPointer(), valStr.NativePointer.ToPointer());

                    return !NeptuneException.IsNeptuneSuccessResult(result) ? new NeptuneException(result) : null;
                }
            }
        }

        //NPT_Result GetArgumentValue(const char* name, NPT_String& value)
        public string GetArgumentValue(string name)
        {
            // No status is returned to the caller; whatever character buffer the wrapper gives
            // back is converted to a managed string.
            fixed (PLT_ActionReference** ptr = &nativePtr)
            {
                using (var nameStr = new EvtaroNativeString(name))
                {
                    return new MarshalString(PlatinumWrapper.PLT_Action__GetArgumentValue(*ptr, nameStr.NativePointer.ToPointer()));
                }
            }
        }
    }

    #endregion
    #region ActionArgumentDescription

    /// <summary>
    /// Read-only view of one argument of an action description, obtained through
    /// ActionDescription.GetArgument.
    /// </summary>
    public unsafe class ActionArgumentDescription
    {
        private readonly PLT_ArgumentDesc* nativePtr;

        public ActionArgumentDescription(PLT_ArgumentDesc* ptr)
        {
            nativePtr = ptr;
        }

        public string Name
        {
            get
            {
                var str = PlatinumWrapper.PLT_ArgumentDesc__GetName(nativePtr);
                var marshaled = new MarshalString(PlatinumWrapper.NPT_String__GetChars(str));
                marshaled.Dispose();
                return marshaled;
            }
        }

        public string RelatedStateVariable
        {
            get
            {
                NPT_String* str = PlatinumWrapper.PLT_ArgumentDesc__GetRelatedStateVariableName(nativePtr);
                var marshaled = new MarshalString(PlatinumWrapper.NPT_String__GetChars(str));
                marshaled.Dispose();
                return marshaled;
            }
        }

        /// <summary>
        /// The native flag is returned as is; no cached state is involved.
        /// </summary>
        public bool IsOutput
        {
            get
            {
                return PlatinumWrapper.PLT_ArgumentDesc__IsOutput(nativePtr);
            }
        }

        /// <summary>
        /// As with ActionDescription.Service, a null native state variable maps to null.
        /// </summary>
        public StateVariable StateVariable
        {
            get
            {
                var stateVariable = PlatinumWrapper.PLT_ArgumentDesc__GetStateVariable(nativePtr);
                return stateVariable != null ? new StateVariable(stateVariable) : null;
            }
        }
    }

    #endregion
    #region Service

    /// <summary>
    /// Wraps a native service; the pointer is internal so ControlPoint can pin it (CreateAction) or
    /// pass it directly (SubscribeEvents).
    /// </summary>
    public unsafe class Service
    {

        /// <summary>
        /// Mutable and non-readonly because ControlPoint.CreateAction takes its address inside a
        /// fixed statement.
        /// </summary>
        internal PLT_Service* nativePtr;

        public Service(PLT_Service* ptr)
        {
            nativePtr = ptr;
        }

        //NPT_String& GetSCPDURL() const
        public string ScpdUrl
        {
            get
            {
                // Pins this wrapper's field for the call; the value dereferenced is the native
                // service pointer itself.
                fixed (PLT_Service** ptr = &nativePtr)
                {
                    // The wrapper returns the URL string as an IntPtr, which NPT_String__GetChars
                    // then reads characters from.
                    IntPtr url = PlatinumWrapper.PLT_Service__GetSCPDURL(*ptr);
                    var marshaled = new MarshalString(PlatinumWrapper.NPT_String__GetChars(url));
                    marshaled.Dispose();
                    return marshaled;
                }
            }
        }

        //NPT_String& GetEventSubURL() const
        public string EventSubUrl
        {
            get
            {
                fixed (PLT_Service** ptr = &nativePtr)
                {
                    // Same pattern as ScpdUrl, reading the event subscription URL instead.
                    IntPtr url = PlatinumWrapper.PLT_Service__GetEventSubURL(*ptr);
                    var marshaled = new MarshalString(PlatinumWrapper.NPT_String__GetChars(url));
                    marshaled.Dispose();
                    return marshaled;
                }
            }
        }
    }

    #endregion
    #region ControlPoint

    public unsafe partial class ControlPoint
    {
        /// <summary>
        /// Created in the constructor and used by every member; nothing in this class releases it.
        /// </summary>
        private PLT_CtrlPoint* nativePtr;

        public ControlPoint()
        {
            // The fixed literal is passed as a temporary MarshalString for the creation call.
            nativePtr = PlatinumWrapper.PLT_CtrlPoint__Create(new MarshalString("Ralrevan"));
        }

        //NPT_Result AddCtrlPointDelegate(PLT_CtrlPointDelegate* delegate)
        public NeptuneException AddCtrlPointDelegate(ControlPointEventBridge bridge)
        {
            // The bridge's NativePointer, set by the ControlPointEventBridge constructor, is cast
            // to the native delegate type, so the bridge must be constructed before this call.
            fixed (PLT_CtrlPoint** ptr = &nativePtr)
            {
                int result = PlatinumWrapper.PLT_CtrlPoint__AddCtrlPointDelegate(*ptr,
                    (PLT_CtrlPointDelegate*) bridge.NativePointer.ToPointer());

                // Any code that IsNeptuneSuccessResult rejects becomes a returned exception;
                // success yields null.
                return !NeptuneException.IsNeptuneSuccessResult(result)
                    ? new NeptuneException(result) : null;
            }
        }
        
        //NPT_Result RemoveCtrlPointDelegate(PLT_CtrlPointDelegate* delegate)
        public NeptuneException RemoveCtrlPointDelegate(ControlPointEventBridge bridge)
        {
            fixed (PLT_CtrlPoint** ptr = &nativePtr)
            {
                // Takes the same pointer that AddCtrlPointDelegate registered, so pass the same
                // bridge instance that was added.
                int result = PlatinumWrapper.PLT_CtrlPoint__RemoveCtrlPointDelegate(*ptr,
                    (PLT_CtrlPointDelegate*) bridge.NativePointer.ToPointer());

                return !NeptuneException.IsNeptuneSuccessResult(result)
                    ? new NeptuneException(result) : null;
            }
        }

        //PLT_ActionReference CreateAction(PLT_Service *service, const char* action_name)
        public Action CreateAction(Service service, string actionName)
        {
            // Pins both the service's field and this control point's field so the two pointers can
            // be read for the call.
            fixed (PLT_Service** svcPtr = &service.nativePtr)
            fixed (PLT_CtrlPoint** ctrlPtr = &nativePtr)
            {
                using (var actnStr = new EvtaroNativeString(actionName))
                {
                    var result = PlatinumWrapper.PLT_CtrlPoint__CreateAction(*ctrlPtr, *svcPtr, actnStr.NativePointer.ToPointer());

                    // A failed creation still returns a non-null Action whose pointer is null, so
                    // callers cannot detect failure by testing the return value for null.
                    return new Action(result);
                }
            }
        }


        //NPT_Result InvokeAction(PLT_ActionReference& action, void* userdata)
        public NeptuneException InvokeAction(Action action, IntPtr userdata)
        {
            // Here only a result of exactly 0 yields null; every other code becomes a returned
            // NeptuneException. The userdata pointer goes to native code unchanged.
            fixed (PLT_CtrlPoint** ptr = &nativePtr)
            {
                int result = PlatinumWrapper.PLT_CtrlPoint__InvokeAction(*ptr, action.NativePointer, userdata.ToPointer());
                return result == 0 ? null : new NeptuneException(result);
            }
        }


        //NPT_Result SubscribeEvents(PLT_Service* service, void* userdata = NULL)
        public NeptuneException SubscribeEvents(Service service, IntPtr userdata)
        {
            fixed (PLT_CtrlPoint** ptr = &nativePtr)
            {
                // The service pointer is read straight from the field's value, without a fixed
                // block.
                int result = PlatinumWrapper.PLT_CtrlPoint__SubscribeEvents(
                    *ptr, service.nativePtr, userdata.ToPointer());

                return !NeptuneException.IsNeptuneSuccessResult(result)
                    ? new NeptuneException(result) : null;
            }
        }
    }
    #endregion
    #region ControlPointEventBridge

    /// <summary>
    /// Receives control point callbacks from native code and routes them to the ControlPoint whose
    /// GCHandle was registered with the native host.
    /// </summary>
    public unsafe class ControlPointEventBridge
    {
        //PLT_CtrlPointDelegate members
        public DDeviceAdded OnDeviceAddedDelegate;
        public DDeviceRemoved OnDeviceRemovedDelegate;
        public DActionResponse OnActionResponseDelegate;
        public DEventNotify OnEventNotifyDelegate;

        //our native pointer to this (PLT_CtrlPointDelegate**)
        public IntPtr NativePointer;

        //NOTE: you must keep the CLR object around for the lifetime of this wrapper
        //obviously the normal practice of the user is to maintain the ControlPoint class
        //somewhere in memory for the length of the time they are planning to use the library
        //so on the whole it isn't all that pressing of a matter to simply keep this also in memory
        //for the length of the time that the library is in use.
        public ControlPointEventBridge(ControlPoint ctrlPoint)
        {
            // Delegates are stored in fields first so the same instances handed to native code
            // below remain referenced by this object.
            OnDeviceAddedDelegate = DeviceAdded;
            OnDeviceRemovedDelegate = DeviceRemoved;
            OnActionResponseDelegate = ActionResponse;
            OnEventNotifyDelegate = EventNotify;

            // GCHandle.Alloc makes a normal handle, which keeps the control point reachable; its
            // IntPtr comes back as the first argument of every callback, where GCHandle.FromIntPtr
            // turns it back into the object.
            NativePointer = PlatinumWrapper.CreateClrCtrlPointHost(
                OnDeviceAddedDelegate,
                OnDeviceRemovedDelegate,
                OnActionResponseDelegate,
                OnEventNotifyDelegate,
                GCHandle.ToIntPtr(GCHandle.Alloc(ctrlPoint)));
        }

        /// <summary>
        /// Recovers the control point from the handle value and passes it a DeviceData built from
        /// the device reference; it returns 0 whatever the handler does.
        /// </summary>
        public int DeviceAdded(IntPtr controlPoint, PLT_DeviceDataReference* device)
        {
            var activeControlPoint = (ControlPoint)GCHandle.FromIntPtr(controlPoint).Target;
            activeControlPoint.OnDeviceAdded(new DeviceData(device));
            return 0;
        }

        /// <summary>
        /// Mirrors DeviceAdded for device removal, also returning 0.
        /// </summary>
        public int DeviceRemoved(IntPtr controlPoint, PLT_DeviceDataReference* device)
        {
            var activeControlPoint = (ControlPoint)GCHandle.FromIntPtr(controlPoint).Target;
            activeControlPoint.OnDeviceRemoved(new DeviceData(device));
            return 0;
        }

        //ActionResponse
        //we don't handle ActionError, because an ActionResponse will also be sent
        //ActionError is a callback to "unable to invoke action" basically
        public int ActionResponse(IntPtr controlPoint, int res, PLT_ActionReference* action, void* userdata)
        {
            // The controlPoint argument is the handle value registered in the constructor, not a
            // native control point pointer.
            var activeControlPoint = (ControlPoint)GCHandle.FromIntPtr(controlPoint).Target;

            // Any result other than SUCCESS is wrapped as a NeptuneException; on success the
            // handler receives null plus the action. The userdata parameter is not forwarded.
            if (res != (int) NeptuneException.Result.SUCCESS)
                activeControlPoint.OnActionResponse(new NeptuneException(res),
                                                         new Action(action));
            else
                activeControlPoint.OnActionResponse(null, new Action(action));

            return 0;
        }

        /// <summary>
        /// Wraps the service and the native state variable list so the handler can enumerate the
        /// changed variables; it returns 0.
        /// </summary>
        public int EventNotify(IntPtr controlPoint, PLT_Service* service, PLT_StateVariableList* vars)
        {
            var activeControlPoint = (ControlPoint)GCHandle.FromIntPtr(controlPoint).Target;
            activeControlPoint.OnEventNotify(new Service(service), new Enumerables.EnumBridge(vars));
            return 0;
        }
    }
  
    #endregion
    #region DeviceData

    /// <summary>
    /// Read-only view of a discovered device's native data; the getters return values read from
    /// native memory rather than managed strings.
    /// </summary>
    public unsafe class DeviceData
    {
        /// <summary>
        /// Set once by either constructor; nothing here frees it.
        /// </summary>
        private readonly PLT_DeviceData* nativePtr;

        public DeviceData(PLT_DeviceData* ptr)
        {
            nativePtr = ptr;
        }

        /// <summary>
        /// Resolves a device reference, such as one passed to the control point callbacks, to the
        /// plain device data pointer.
        /// </summary>
        public DeviceData(PLT_DeviceDataReference* reference)
        {
            nativePtr = PlatinumWrapper.PLT_DeviceDataReference__AsPointer(reference);
        }
        
        /// <summary>
        /// Passes through the native class's constant unchanged.
        /// </summary>
        public static int SERVICE_START_EVENT_RENEW_TIME { get { return PLT_DeviceData.SERVICE_START_EVENT_RENEW_TIME; } }

        ///<summary>
        ///friendly name
        ///</summary>
        public NPT_String FriendlyName()
        {
            // Dereferences the native NPT_String pointer; a null return from the wrapper would
            // fault here, since nothing tests it.
            return *PlatinumWrapper.PLT_DeviceData__GetFriendlyName(nativePtr);
        }

        ///<summary>
        /// unique id
        ///</summary>
        public NPT_String Uuid()
        {
            return *PlatinumWrapper.PLT_DeviceData__GetUUID(nativePtr);
        }

        ///<summary>
        /// end point url (used by eventing)
        ///</summary>
        public NPT_String URLBase()
        {
            return *PlatinumWrapper.PLT_DeviceData__GetURLBase(nativePtr);
        }

        ///<summary>
        /// presentation url
        ///</summary>
        public NPT_String PresentationURL()
        {
            return *PlatinumWrapper.PLT_DeviceData__GetPresentationURL(nativePtr);
        }

        ///<summary>
        /// location of description
        ///</summary>
        public NPT_String ResolvedURLBase()
        {
            // The accessor is named ResolvedURLBase but calls the description URL getter.
            return *PlatinumWrapper.PLT_DeviceData__GetDescriptionURL(nativePtr);
        }

        ///<summary>
        /// expiration time when we received the keepalive
        ///</summary>
        public NPT_TimeStamp* ExpirationTime()
        {
            // Returns the raw native timestamp pointer; use SecondsFromTimestamp or
            // TimeSpanFromTimestamp to read it.
            return PlatinumWrapper.PLT_DeviceData__GetExpirationTime(nativePtr);
        }

        public static long SecondsFromTimestamp(NPT_TimeStamp* from)
        {
            // Returns whole seconds as computed by Nptimestamp.Seconds.
            return Nptimestamp.Seconds(from);
        }

        public static TimeSpan TimeSpanFromTimestamp(NPT_TimeStamp* from)
        {
            // Only whole seconds are used. Example: 90 seconds become 90 × 10,000,000 = 900,000,000
            // ticks, a TimeSpan of 00:01:30.
            return new TimeSpan(Nptimestamp.Seconds(from)*TimeSpan.TicksPerSecond);
        }

        ///<summary>
        /// get the presentation page for this device, even if the device
        /// is from an older UPnP stack with no explicit presentation URL
        ///</summary>
        public NPT_HttpUrl* GetPresentationUrl()
        {
            // Returns the native URL pointer unchanged, without conversion or a null test.
            return PlatinumWrapper.PLT_DeviceData__GetPresentationQueryUrl(nativePtr);
        }
         
        ///<summary>
        /// find the service with the given serviceType
        ///</summary>
        public Service GetService(ServiceTypeEnum service_type)
        {
            // The enum is turned into a service id string with ToUrn; unmapped values give an
            // empty string, which is still passed to the native lookup.
            var serviceUrn = service_type.ToUrn();

            var result = PlatinumWrapper.PLT_DeviceData__GetService(nativePtr, serviceUrn);
            // A null native result maps to null rather than an empty wrapper.
            return result == null ? null : new Service(result);
        }
    }

    /// <summary>
    /// Holds a native HTTP request pointer; no members read it yet.
    /// </summary>
    public unsafe class HttpRequest
    {
        private readonly NPT_HttpRequest * nativePtr;

        public HttpRequest(NPT_HttpRequest* from)
        {
            nativePtr = from;
        }
    }

    /// <summary>
    /// Holds the native request context that MediaServerEventBridge passes to browse and search
    /// handlers; no members read it.
    /// </summary>
    public unsafe class HttpRequestContext
    {
        private readonly PLT_HttpRequestContext * nativePtr;
        
        public HttpRequestContext(PLT_HttpRequestContext* from)
        {
            nativePtr = from;
        }
    }

    /// <summary>
    /// Holds a native HTTP response pointer; no members read it.
    /// </summary>
    public unsafe class HttpResponse
    {
        private readonly NPT_HttpResponse * nativePtr;

        public HttpResponse(NPT_HttpResponse* from)
        {
            nativePtr = from;
        }
    }

    /// <summary>
    /// Service kinds that ToUrn maps to service id strings; the last two members have no mapping.
    /// </summary>
    public enum ServiceTypeEnum
    {
        SERVICE_TYPE_CONNECTION_MANAGER,
        SERVICE_TYPE_DIRECTORY,
        SERVICE_TYPE_SEARCH,
        SERVICE_TYPE_TEST,
        SERVICE_TYPE_CONTROL,
        SERVICE_TYPE_AV_TRANSPORT,
        SERVICE_TYPE_RENDERING_CONTROL,
        SERVICE_TYPE_PLAYLIST,
        SERVICE_TYPE_SCHEDULED_RECORDING,
        SERVICE_TYPE_CONTENT_DIRECTORY,
        SERVICE_TYPE_EVENTING,
        SERVICE_TYPE_SAMPLE_PLAYLIST,
        SERVICE_TYPE_MEDIA_RECEIVER_REGISTRAR,
        PLT_SERVICE_TYPE_UNKNOWN,
        PLT_SERVICE_TYPE_NONE
    };

    public static class PlatServiceType
    {
        /// <summary>
        /// Builds each id by concatenating a prefix with a name. Example: SERVICE_TYPE_AV_TRANSPORT
        /// gives "urn:upnp-org:serviceId:AVTransport". The media receiver registrar uses a
        /// different domain prefix, and PLT_SERVICE_TYPE_UNKNOWN, PLT_SERVICE_TYPE_NONE or any
        /// out-of-range value fall through to the default.
        /// </summary>
        public static string ToUrn(this ServiceTypeEnum from)
        {
            switch (from)
            {
                case ServiceTypeEnum.SERVICE_TYPE_CONNECTION_MANAGER:
                    return "urn:upnp-org:serviceId:" + "ConnectionManager";
                case ServiceTypeEnum.SERVICE_TYPE_DIRECTORY:
                    return "urn:upnp-org:serviceId:" + "DIRECTORY";
                case ServiceTypeEnum.SERVICE_TYPE_SEARCH:
                    return "urn:upnp-org:serviceId:" + "Search";
                case ServiceTypeEnum.SERVICE_TYPE_TEST:
                    return "urn:upnp-org:serviceId:" + "TEST";
                case ServiceTypeEnum.SERVICE_TYPE_CONTROL:
                    return "urn:upnp-org:serviceId:" + "CONTROL";
                case ServiceTypeEnum.SERVICE_TYPE_AV_TRANSPORT:
                    return "urn:upnp-org:serviceId:" + "AVTransport";
                case ServiceTypeEnum.SERVICE_TYPE_RENDERING_CONTROL:
                    return "urn:upnp-org:serviceId:" + "RenderingControl";
                case ServiceTypeEnum.SERVICE_TYPE_PLAYLIST:
                    return "urn:upnp-org:serviceId:" + "PLAYLIST";
                case ServiceTypeEnum.SERVICE_TYPE_SCHEDULED_RECORDING:
                    return "urn:upnp-org:serviceId:" + "RECORD_SCHEDULE";
                case ServiceTypeEnum.SERVICE_TYPE_CONTENT_DIRECTORY:
                    return "urn:upnp-org:serviceId:" + "ContentDirectory";
                case ServiceTypeEnum.SERVICE_TYPE_EVENTING:
                    return "urn:upnp-org:serviceId:" + "EVENTING";
                case ServiceTypeEnum.SERVICE_TYPE_SAMPLE_PLAYLIST:
                    return "urn:upnp-org:serviceId:" + "SAMPLE_PLAYLIST";
                case ServiceTypeEnum.SERVICE_TYPE_MEDIA_RECEIVER_REGISTRAR:
                    return "urn:microsoft.com:serviceId:" + "X_MS_MediaReceiverRegistrar";
                default:
                    return "";
            }
        }
    }

    /// <summary>
    /// Receives media server browse and search callbacks from native code and forwards them to the
    /// MediaServer registered by GCHandle.
    /// </summary>
    public unsafe class MediaServerEventBridge
    {
        //these members must be public as we hand them off to native code by reference
        public DBrowseMetadata OnBrowseMetadataDelegate;
        public DBrowseDirectChildren OnBrowseDirectChildrenDelegate;
        public DSearchContainer OnSearchContainerDelegate;
        
        //our native pointer to this (PLT_MediaServerEventDelegate**)
        public IntPtr NativePointer;

        /// <summary>
        /// Stores the three delegates in fields before registering them, then passes a normal
        /// GCHandle to the server so each callback can recover it.
        /// </summary>
        public MediaServerEventBridge(MediaServer mediaServer)
        {
            OnBrowseMetadataDelegate = BrowseMetadata;
            OnBrowseDirectChildrenDelegate = BrowseDirectChildren;
            OnSearchContainerDelegate = SearchContainer;
            NativePointer = PlatinumWrapper.CreateClrMediaServerHost(
                                OnBrowseMetadataDelegate,
                                OnBrowseDirectChildrenDelegate,
                                OnSearchContainerDelegate,
                    GCHandle.ToIntPtr(GCHandle.Alloc(mediaServer)));
        }

        /// <summary>
        /// Each callback turns the native strings into managed ones and casts the unsigned index
        /// and count to int; in an unchecked context 4294967295 becomes -1 and values above
        /// 2147483647 become negative.
        /// </summary>
        public int BrowseMetadata(IntPtr mediaServer, PLT_ActionReference* action, sbyte* object_id, sbyte* filter, uint starting_index,
            uint requested_count, sbyte* sort_criteria, PLT_HttpRequestContext* context)
        {
            var serverHost = (MediaServer)GCHandle.FromIntPtr(mediaServer).Target;

            var contextClr = new HttpRequestContext(context);
            var actionClr = new Action(action);

            // The handler's return value is passed back to native code as the callback's result.
            return serverHost.OnBrowseMetadataDelegate(actionClr, new MarshalString(object_id),
                                                       new MarshalString(filter), (int) starting_index, (int) requested_count,
                                                       new MarshalString(sort_criteria), contextClr);
        }

        public int BrowseDirectChildren(IntPtr mediaServer, PLT_ActionReference* action, sbyte* object_id, sbyte* filter, uint starting_index,
            uint requested_count, sbyte* sort_criteria, PLT_HttpRequestContext* context)
        {
            var serverHost = (MediaServer)GCHandle.FromIntPtr(mediaServer).Target;

            var contextClr = new HttpRequestContext(context);
            var actionClr = new Action(action);
            // Same forwarding as BrowseMetadata, aimed at the direct-children handler.
            return serverHost.OnBrowseDirectChildrenDelegate(actionClr, new MarshalString(object_id),
                                                       new MarshalString(filter), (int) starting_index,
                                                       (int) requested_count, new MarshalString(sort_criteria), contextClr);
        }

        /// <summary>
        /// Adds search_criteria between object_id and filter, and forwards it in that same
        /// position.
        /// </summary>
        public int SearchContainer(IntPtr mediaServer, PLT_ActionReference* action, sbyte* object_id, sbyte* search_criteria, sbyte* filter,
           uint starting_index, uint requested_count, sbyte* sort_criteria, PLT_HttpRequestContext* context)
        {
            var serverHost = (MediaServer)GCHandle.FromIntPtr(mediaServer).Target;

            var contextClr = new HttpRequestContext(context);
            var actionClr = new Action(action);
            return serverHost.OnSearchContainerDelegate(actionClr, new MarshalString(object_id),
                                                        new MarshalString(search_criteria), new MarshalString(filter),
                                                        (int) starting_index, (int) requested_count,
                                                        new MarshalString(sort_criteria), contextClr);
        }

        
        //NOTE: you must keep the CLR object around for the lifetime of this wrapper
        //obviously the normal practice of the user is to maintain the device class
        //somewhere in memory for the length of the time they are planning to use the library
        //so on the whole it isn't all that pressing of a matter to simply keep this also in memory
        //for the length of the time that the library is in use.
    }

    #endregion
    #region DeviceCapabilities

    /// <summary>
    /// Reads the NPT_String fields embedded in a native object class struct by taking their
    /// addresses inside the pointed-to struct.
    /// </summary>
    public unsafe class ObjectClass
    {
        private readonly PLT_ObjectClass* nativePtr;

        public ObjectClass(PLT_ObjectClass* ptr)
        {
            nativePtr = ptr;
        }

        public string Name()
        {
            return new MarshalString(PlatinumWrapper.NPT_String__GetChars(&nativePtr->name));
        }

        public string IncludeDerived()
        {
            return new MarshalString(PlatinumWrapper.NPT_String__GetChars(&nativePtr->includeDerived));
        }
    }
    /// <summary>
    /// Returns the name and role fields straight from the native struct.
    /// </summary>
    public unsafe class PersonRole
    {
        private readonly PLT_PersonRole * nativePtr;

        public PersonRole(PLT_PersonRole* from)
        {
            nativePtr = from;
        }

        public NPT_String Name()
        {
            return nativePtr->name;
        }

        public NPT_String Role()
        {
            return nativePtr->role;
        }
    }

    /// <summary>
    /// Exposes a native people-info struct; the getters read the Item of each role list, and the
    /// setters pass that list's address with the new role to PLT_PersonRoles__Add.
    /// </summary>
    public unsafe class PeopleInfo
    {
        private readonly PLT_PeopleInfo* nativePtr;

        public PeopleInfo(PLT_PeopleInfo* from)
        {
            nativePtr = from;
        }

        public PLT_PersonRole* Artist()
        {
            return nativePtr->artist.Item;
        }

        public PLT_PersonRole* Actor()
        {
            return nativePtr->actor.Item;
        }

        public PLT_PersonRole* Author()
        {
            return nativePtr->author.Item;
        }

        public void SetArtist(PLT_PersonRole* value)
        {
            PlatinumWrapper.PLT_PersonRoles__Add(&nativePtr->artist, value);
        }

        public void SetActor(PLT_PersonRole* value)
        {
            PlatinumWrapper.PLT_PersonRoles__Add(&nativePtr->actor, value);
        }

        public void SetAuthor(PLT_PersonRole* value)
        {
            PlatinumWrapper.PLT_PersonRoles__Add(&nativePtr->author, value);
        }

        /// <summary>
        /// The text fields are embedded NPT_Strings whose characters are converted to managed
        /// strings on each call.
        /// </summary>
        public string Producer()
        {
            return new MarshalString(PlatinumWrapper.NPT_String__GetChars(&nativePtr->producer));
        }

        public string Director()
        {
            return new MarshalString(PlatinumWrapper.NPT_String__GetChars(&nativePtr->director));
        }

        public string Publisher()
        {
            return new MarshalString(PlatinumWrapper.NPT_String__GetChars(&nativePtr->publisher));
        }

        public string Contributor()
        {
            return new MarshalString(PlatinumWrapper.NPT_String__GetChars(&nativePtr->contributor));
        }
    }

    /// <summary>
    /// The classes from here to MediaResource only store a native pointer for later use; none of
    /// them reads it yet.
    /// </summary>
    public unsafe class AffiliationInfo
    {
        private readonly PLT_AffiliationInfo* nativePtr;
        
        public AffiliationInfo(PLT_AffiliationInfo* from)
        {
            nativePtr = from;
        }
    }

    public unsafe class DescriptionInfo
    {
        private readonly PLT_Description* nativePtr;

        public DescriptionInfo(PLT_Description* from)
        {
            nativePtr = from;
        }
    }

    public unsafe class RecordedInfo
    {
        private readonly PLT_RecordedInfo * nativePtr;

        public RecordedInfo(PLT_RecordedInfo* from)
        {
            nativePtr = from;
        }
    }

    public unsafe class AlbumArtInfo
    {
        private readonly PLT_AlbumArtInfo * nativePtr;
        
        public AlbumArtInfo(PLT_AlbumArtInfo* from)
        {
            nativePtr = from;
        }
    }

    public unsafe class ExtraInfo
    {
        private readonly PLT_ExtraInfo * nativePtr;

        public ExtraInfo(PLT_ExtraInfo* from)
        {
            nativePtr = from;
        }
    }

    public unsafe class MiscInfo
    {
        private readonly PLT_MiscInfo* nativePtr;

        public MiscInfo(PLT_MiscInfo* from)
        {
            nativePtr = from;
        }
    }

    public unsafe class ProtocolInfo
    {
        private readonly PLT_ProtocolInfo * nativePtr;

        public ProtocolInfo(PLT_ProtocolInfo* from)
        {
            nativePtr = from;
        }

        /// <summary>
        /// Builds a native protocol info from a string through the wrapper; the result is stored
        /// without a null test.
        /// </summary>
        public ProtocolInfo(NPT_String* from)
        {
            nativePtr = PlatinumWrapper.PLT_ProtocolInfo__CreateProtocolInfo(from);
        }
    }

    public unsafe class MediaResource
    {
        private readonly PLT_MediaItemResource * nativePtr;

        public MediaResource(PLT_MediaItemResource* from)
        {
            nativePtr = from;
        }
    }

    #endregion

    /// <summary>
    /// Minimal device view whose only member asks the wrapper for the device UUID.
    /// </summary>
    public unsafe class DeviceContainer
    {
        private readonly PLT_DeviceData* nativePtr;

        public DeviceContainer(PLT_DeviceData* from)
        {
            nativePtr = from;
        }


        public string Uuid()
        {
            return PlatinumWrapper.GetUUIDFromDeviceData(nativePtr);
        }
    }

    public unsafe partial class MediaRenderer
    {
        /// <summary>
        /// Created by the constructor; NativePointer exposes it to callers, and nothing here
        /// releases it.
        /// </summary>
        private PLT_MediaRenderer* nativePtr;

        public MediaRenderer(string friendlyName, string uuid, uint port)
        {
            // The friendly name and UUID are passed as temporary MarshalStrings, along with the
            // port and two fixed flags.
            nativePtr = PlatinumWrapper.PLT_MediaRenderer__Create(new MarshalString(friendlyName), true,
                                                                  new MarshalString(uuid), port, true);
        }

        public IntPtr NativePointer { get { return new IntPtr(nativePtr); } }
    }

    /// <summary>
    /// Receives media renderer action callbacks from native code and forwards each action to the
    /// matching delegate on the registered MediaRenderer.
    /// </summary>
    public unsafe class MediaRendererEventBridge
    {
        //these members must be public as we hand them off to native code by reference
        public DGetCurrentConnectionInfo OnGetCurrentConnectionInfoDelegate;
        public DGetMute OnGetMuteDelegate;
        public DGetVolume OnGetVolumeDelegate;
        public DGetVolumeDBRange OnGetVolumeDBRangeDelegate;
        public DNext OnNextDelegate;
        public DPause OnPauseDelegate;
        public DPlay OnPlayDelegate;
        public DPrevious OnPreviousDelegate;
        public DSeek OnSeekDelegate;
        public DSetAVTransportURI OnSetAVTransportURIDelegate;
        public DSetMute OnSetMuteDelegate;
        public DSetPlayMode OnSetPlayModeDelegate;
        public DSetVolumeDB OnSetVolumeDBDelegate;
        public DSetVolume OnSetVolumeDelegate;
        public DStop OnStopDelegate;

        //our native pointer to this (PLT_MediaRendererDelegate**)
        public IntPtr NativePointer;

        /// <summary>
        /// The thirteen delegates that are registered are assigned to fields first so they stay
        /// referenced while native code holds them.
        /// </summary>
        public MediaRendererEventBridge(MediaRenderer mediaRenderer)
        {
            OnGetCurrentConnectionInfoDelegate = GetCurrentConnectionInfo;
            OnNextDelegate = Next;
            OnPauseDelegate = Pause;
            OnPlayDelegate = Play;
            OnPreviousDelegate = Previous;
            OnSeekDelegate = Seek;
            OnStopDelegate = Stop;
            OnSetAVTransportURIDelegate = SetAVTransportURI;
            OnSetPlayModeDelegate = SetPlayModeDelegate;
            OnSetVolumeDelegate = SetVolume;
            OnSetVolumeDBDelegate = SetVolumeDB;
            OnGetVolumeDBRangeDelegate = GetVolumeDBRange;
            OnSetMuteDelegate = SetMute;



            // Arguments are positional: their order must match the native host's parameter order,
            // and the final argument is the renderer's GCHandle value.
            NativePointer = PlatinumWrapper.CreateClrMediaRendererHost(
                OnGetCurrentConnectionInfoDelegate,
                OnNextDelegate,
                OnPauseDelegate,
                OnPlayDelegate,
                OnPreviousDelegate,
                OnSeekDelegate,
                OnStopDelegate,
                OnSetAVTransportURIDelegate,
                OnSetPlayModeDelegate,
                OnSetVolumeDelegate,
                OnSetVolumeDBDelegate,
                OnGetVolumeDBRangeDelegate,
                OnSetMuteDelegate,
                GCHandle.ToIntPtr(GCHandle.Alloc(mediaRenderer)));
        }

      
        #region PLT_MediaRendererDelegate methods
        /// <summary>
        /// Every handler below follows one pattern: recover the renderer from the handle, wrap the
        /// action, and return the renderer's delegate result as the native result code.
        /// </summary>
        public int GetCurrentConnectionInfo(IntPtr mediaRenderer, PLT_ActionReference* action)
        {
            var rendererHost = (MediaRenderer)GCHandle.FromIntPtr(mediaRenderer).Target;

            var actionClr = new Action(action);

            return rendererHost.OnGetCurrentConnectionInfoDelegate(actionClr);
        }

        public int Next(IntPtr mediaRenderer, PLT_ActionReference* action)
        {
            var rendererHost = (MediaRenderer)GCHandle.FromIntPtr(mediaRenderer).Target;

            var actionClr = new Action(action);

            return rendererHost.OnNextDelegate(actionClr);
        }

        public int Pause(IntPtr mediaRenderer, PLT_ActionReference* action)
        {
            var rendererHost = (MediaRenderer)GCHandle.FromIntPtr(mediaRenderer).Target;

            var actionClr = new Action(action);

            return rendererHost.OnPauseDelegate(actionClr);
        }

        public int Play(IntPtr mediaRenderer, PLT_ActionReference* action)
        {
            var rendererHost = (MediaRenderer)GCHandle.FromIntPtr(mediaRenderer).Target;

            var actionClr = new Action(action);

            return rendererHost.OnPlayDelegate(actionClr);
        }

        public int Previous(IntPtr mediaRenderer, PLT_ActionReference* action)
        {
            var rendererHost = (MediaRenderer)GCHandle.FromIntPtr(mediaRenderer).Target;

            var actionClr = new Action(action);

            return rendererHost.OnPreviousDelegate(actionClr);
        }

        public int Seek(IntPtr mediaRenderer, PLT_ActionReference* action)
        {
            var rendererHost = (MediaRenderer)GCHandle.FromIntPtr(mediaRenderer).Target;

            var actionClr = new Action(action);

            return rendererHost.OnSeekDelegate(actionClr);
        }

        public int Stop(IntPtr mediaRenderer, PLT_ActionReference* action)
        {
            var rendererHost = (MediaRenderer)GCHandle.FromIntPtr(mediaRenderer).Target;

            var actionClr = new Action(action);

            return rendererHost.OnStopDelegate(actionClr);
        }

        public int SetAVTransportURI(IntPtr mediaRenderer, PLT_ActionReference* action)
        {
            var rendererHost = (MediaRenderer)GCHandle.FromIntPtr(mediaRenderer).Target;

            var actionClr = new Action(action);

            return rendererHost.OnSetAVTransportURIDelegate(actionClr);
        }

        /// <summary>
        /// Despite its name this is the handler method for set play mode; the constructor stores it
        /// in OnSetPlayModeDelegate.
        /// </summary>
        public int SetPlayModeDelegate(IntPtr mediaRenderer, PLT_ActionReference* action)
        {
            var rendererHost = (MediaRenderer)GCHandle.FromIntPtr(mediaRenderer).Target;

            var actionClr = new Action(action);

            return rendererHost.OnSetPlayModeDelegate(actionClr);
        }

        public int SetVolume(IntPtr mediaRenderer, PLT_ActionReference* action)
        {
            var rendererHost = (MediaRenderer)GCHandle.FromIntPtr(mediaRenderer).Target;

            var actionClr = new Action(action);

            return rendererHost.OnSetVolumeDelegate(actionClr);
        }

        public int SetVolumeDB(IntPtr mediaRenderer, PLT_ActionReference* action)
        {
            var rendererHost = (MediaRenderer)GCHandle.FromIntPtr(mediaRenderer).Target;

            var actionClr = new Action(action);

            return rendererHost.OnSetVolumeDBDelegate(actionClr);
        }

        public int GetVolumeDBRange(IntPtr mediaRenderer, PLT_ActionReference* action)
        {
            var rendererHost = (MediaRenderer)GCHandle.FromIntPtr(mediaRenderer).Target;

            var actionClr = new Action(action);

            return rendererHost.OnGetVolumeDBRangeDelegate(actionClr);
        }

        public int SetMute(IntPtr mediaRenderer, PLT_ActionReference* action)
        {
            var rendererHost = (MediaRenderer)GCHandle.FromIntPtr(mediaRenderer).Target;

            var actionClr = new Action(action);

            return rendererHost.OnSetMuteDelegate(actionClr);
        }
        #endregion
    }
}
