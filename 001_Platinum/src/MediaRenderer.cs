/*
 * Holds a renderer's managed action handlers, one Func per action that takes the Action and
 * returns an int result code. SetDelegate hands the wrapper the native delegate pointer held by a
 * MediaRendererEventBridge.
 */
using System;

namespace Platinum
{
    public unsafe partial class MediaRenderer
    {
        /// <summary>
        /// A handler returns a Neptune result; 0 is SUCCESS, and any non-negative value counts as
        /// success.
        /// </summary>
        public Func<Action, int> OnGetCurrentConnectionInfoDelegate;
        public Func<Action, int> OnNextDelegate;
        public Func<Action, int> OnPauseDelegate;
        public Func<Action, int> OnPlayDelegate;
        public Func<Action, int> OnPreviousDelegate;
        public Func<Action, int> OnSeekDelegate;
        public Func<Action, int> OnStopDelegate;
        public Func<Action, int> OnSetAVTransportURIDelegate;
        public Func<Action, int> OnSetPlayModeDelegate;
        public Func<Action, int> OnSetVolumeDelegate;
        public Func<Action, int> OnSetVolumeDBDelegate;
        public Func<Action, int> OnGetVolumeDBRangeDelegate;
        public Func<Action, int> OnSetMuteDelegate;

        //void SetDelegate(PLT_MediaRendererDelegate* delegate)
        public void SetDelegate(MediaRendererEventBridge bridge)
        {
            // The bridge's IntPtr is cast to the native delegate pointer type that the wrapper
            // expects.
            PlatinumWrapper.PLT_MediaRenderer__SetDelegate(nativePtr,
                (PLT_MediaRendererDelegate*) bridge.NativePointer.ToPointer());
        }
    }
}
