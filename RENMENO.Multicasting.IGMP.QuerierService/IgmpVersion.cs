namespace RENMENO.Multicasting.IGMP
{
    /// <summary>
    /// The IGMP protocol version the querier speaks.
    /// </summary>
    public enum IgmpVersion : byte
    {
        One = 1,
        Two = 2
    }
}
