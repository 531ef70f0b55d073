namespace AlsaLix.Tools
{
    /// <summary>
    /// 登录得到的 Cookie, 以请求头的形式保存 (如 "BDUSS=xxx; STOKEN=yyy")
    /// </summary>
    internal class Cookies
    {
        private readonly string _cookieString;

        public Cookies(string cookieString)
        {
            _cookieString = cookieString ?? string.Empty;
        }

        public override string ToString() => _cookieString;
    }
}
