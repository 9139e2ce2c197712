/*
 * Presents a native state-variable list pointer as an IEnumerable<StateVariable>. Each
 * GetEnumerator call reads the count from the wrapper, then creates one new StateVariable wrapper
 * per index, lazily, as enumeration reaches it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Platinum
{
    public static class Enumerables
    {
        /// <summary>
        /// Enumerates a native state-variable list as StateVariables.
        /// </summary>
        public unsafe class EnumBridge : IEnumerable<StateVariable>
        {
            private readonly PLT_StateVariableList* nativePtr;

            public EnumBridge(PLT_StateVariableList* ptr)
            {
                nativePtr = ptr;
            }

            public IEnumerator<StateVariable> GetEnumerator()
            {
                // The count is read once per enumeration, so variables added to the native list
                // after this call are not visited until the next enumeration.
                var count = PlatinumWrapper.PLT_StateVariableList__GetItemCount(nativePtr);
                return Enumerable.Range(0, count)
                    .Select(index => new StateVariable(PlatinumWrapper.PLT_StateVariableList__GetItem(nativePtr, index)))
                    .GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }
}
