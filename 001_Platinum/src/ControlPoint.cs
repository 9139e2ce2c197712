/*
 * Republishes control-point callbacks as .NET events. Each internal On… method raises its matching
 * event with the same arguments, and does nothing when no handler is attached, so handlers should
 * be attached before callbacks start arriving.
 */
namespace Platinum
{
    public partial class ControlPoint
    {
        public event System.Action<DeviceData> DeviceAdded;
        public event System.Action<DeviceData> DeviceRemoved;
        /// <summary>
        /// The example treats a null error as success.
        /// </summary>
        public event System.Action<NeptuneException, Action> ActionResponse;
        public event System.Action<Service, Enumerables.EnumBridge> EventNotify;

        internal void OnDeviceAdded(DeviceData device)
        {
            DeviceAdded?.Invoke(device);
        }

        internal void OnDeviceRemoved(DeviceData device)
        {
            DeviceRemoved?.Invoke(device);
        }

        internal void OnActionResponse(NeptuneException error, Action action)
        {
            ActionResponse?.Invoke(error, action);
        }

        internal void OnEventNotify(Service service, Enumerables.EnumBridge vars)
        {
            EventNotify?.Invoke(service, vars);
        }
    }
}
