using BelreLio.Kit.Core;
using Newtonsoft.Json.Linq;

namespace HoldTheGate
{
}
