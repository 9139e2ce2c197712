/*
 * Wraps a native state-variable pointer. Each read of Name or Value fetches the native string
 * again and copies its UTF-8 text into a new managed string, so each read shows the variable's
 * current native contents.
 */
using msclr.interop;

namespace Platinum
{
    public unsafe class StateVariable
    {
        private readonly PLT_StateVariable* nativePtr;

        public StateVariable(PLT_StateVariable* ptr)
        {
            nativePtr = ptr;
        }

        public string Name
        {
            get
            {
                return new MarshalString(PlatinumWrapper.NPT_String__GetChars(PlatinumWrapper.PLT_StateVariable__GetName(nativePtr)));
            }
        }

        public string Value
        {
            get
            {
                return new MarshalString(PlatinumWrapper.NPT_String__GetChars(PlatinumWrapper.PLT_StateVariable__GetValue(nativePtr)));
            }
        }
    }
}
