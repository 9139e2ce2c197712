using System;
using msclr.interop;

namespace Platinum
{
    public unsafe class MediaServer
    {
        private readonly PLT_MediaServer* nativePtr;

        //handlers: action, object id, filter, starting index, requested count, sort criteria, context
        public Func<Action, string, string, int, int, string, HttpRequestContext, int> OnBrowseMetadataDelegate;
        public Func<Action, string, string, int, int, string, HttpRequestContext, int> OnBrowseDirectChildrenDelegate;
        //action, object id, search criteria, filter, starting index, requested count, sort criteria, context
        public Func<Action, string, string, string, int, int, string, HttpRequestContext, int> OnSearchContainerDelegate;

        public MediaServer(string friendlyName, string uuid, uint port)
        {
            nativePtr = PlatinumWrapper.PLT_MediaServer__Create(new MarshalString(friendlyName), true,
                                                                new MarshalString(uuid), port, true);
        }

        //void SetDelegate(PLT_MediaServerDelegate* delegate)
        public void SetDelegate(MediaServerEventBridge bridge)
        {
            PlatinumWrapper.PLT_MediaServer__SetDelegate(nativePtr,
                (PLT_MediaServerDelegate*) bridge.NativePointer.ToPointer());
        }
    }
}
