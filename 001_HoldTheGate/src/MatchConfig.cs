namespace HoldTheGate
{
}
