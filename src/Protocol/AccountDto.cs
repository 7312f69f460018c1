namespace Protocol
{
    /// <summary>
    /// The account a client holds on the server (ClientPeer.Account).
    /// </summary>
    public class AccountDto
    {
    }
}
