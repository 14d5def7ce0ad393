namespace LANNOLIX.NetworkSystem
{
    public enum ResponseCodeType
    {
        unknown,
        success,
        redirection,
        clientError,
        serverError,
    }

    /// <summary>
    /// One attempt of a request, as RestMonitor logs it.
    /// </summary>
    public class RestRequestData
    {
        public string requestMethod;
        public string requestUrl;
        public string requestDomain;
        public string responseCode;
        public float responseTime;
        public string responseError;
        public long responseSize;
        public System.DateTime dateTime;

        /// <summary>
        /// Bytes held: two a character of each string, plus the number and date fields.
        /// </summary>
        public int sizeOf
        {
            get
            {
                int chars = (requestMethod ?? "").Length + (requestUrl ?? "").Length + (requestDomain ?? "").Length + (responseCode ?? "").Length + (responseError ?? "").Length;
                return chars * sizeof(char) + sizeof(float) + sizeof(long) + sizeof(long);
            }
        }

        public override string ToString()
        {
            return string.Format("{0} {1} (domain {2}) -> {3} in {4} s, error: {5}, size: {6} bytes, at {7}", requestMethod, requestUrl, requestDomain, responseCode, responseTime, responseError, responseSize, dateTime);
        }
    }
}
