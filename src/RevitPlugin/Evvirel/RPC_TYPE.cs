namespace Evvirel
{
    /// <summary>
    /// NONE is last, after the three numbered kinds starting at zero.
    /// </summary>
    enum RPC_TYPE { PLANT = 0, PEOPLE, CAR, NONE };
}
