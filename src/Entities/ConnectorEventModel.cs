/*
 * Holds one connector event as an EnumConnector value, a MAC string and the IHeadset involved.
 */
using Lordario.Protocal.Interface;
using Lordario.Protocal.Enum;

namespace Lordario.Protocal.Entities
    {
    public class ConnectorEventModel
    {

        public EnumConnector EnumConnector { get; set; }

        public string Mac { get; set; }

        public IHeadset Headset { get; set; }

    }
}
