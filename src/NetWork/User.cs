namespace AlsaLix.NetWork
{
    /// <summary>
    /// 四酱云账户
    /// </summary>
    internal class User
    {
        public string Token { get; set; }
    }
}
