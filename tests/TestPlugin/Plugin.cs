namespace TestPlugin
{
    /// <summary>A tiny Sir plugin for the tests: answers a call with its arguments joined by "+".</summary>
    public class Plugin
    {
        public string MainSir(string fun, string[] req, int pool, string file)
        {
            return string.Join("+", req);
        }
    }
}
