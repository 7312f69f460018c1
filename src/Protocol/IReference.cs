namespace Protocol
{
    /// <summary>
    /// An object that ServerPool can hand out again; Clear resets it when it goes back to the pool.
    /// </summary>
    public interface IReference
    {
        void Clear();
    }
}
