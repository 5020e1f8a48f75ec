namespace GALRIVIO.JsonWebService
{
    public partial class HttpReceiver
    {
        /// <summary>
        /// Split the reply headers into names and values.
        /// </summary>
        private void interpretCommand()
        {
            MyHttpRequest.SplitPairs(Headers, ':', false, out headerNames, out headerValues);
        }
    }
}
