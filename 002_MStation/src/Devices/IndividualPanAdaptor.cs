namespace MStation.Devices
{
    /// <summary>
    /// Pan-tilt head at Pelco-D address 1; it tilts with the same frames an elevator moves with.
    /// </summary>
    public class IndividualPanAdaptor : ElevatorAdaptor
    {
        public IndividualPanAdaptor(int id, string ip, int port) : base(id, ip, port, 1) { }

        public Task<bool> TiltUp() => Ascend();

        public Task<bool> TiltDown() => Descend();
    }
}
