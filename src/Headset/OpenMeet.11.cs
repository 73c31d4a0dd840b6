using Newtonsoft.Json;
using Lordario.Protocal.Entities;
using Lordario.Protocal.Enum;
using Lordario.Protocal.Exceptions;
using Lordario.Protocal.Interface;
using Lordario.Protocal.Log;
using Lordario.Protocal.Utils;

namespace Lordario.Protocal.Headset;

public partial class OpenMeet : IHeadset
{
}
