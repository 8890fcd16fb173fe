using Newtonsoft.Json.Linq;

namespace HoldTheGate
{
}
