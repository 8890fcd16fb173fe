namespace HoldTheGate
{
    public enum Side { None, Olympus, Hades }
}
