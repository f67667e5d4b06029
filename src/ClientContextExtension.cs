using System;
using System.Net;
using System.Threading;
using Microsoft.SharePoint.Client;

namespace SharePointCrudLibrary
{
    public static class ClientContextExtension
    {
        /// <summary>
        /// Runs ExecuteQuery, and tries again while the server throttles the request (HTTP 429 or
        /// 503). Each wait is the server's Retry-After when it sends one, else delay ms, doubled
        /// after every throttled try. After retryCount throttled tries it throws
        /// MaximumRetryAttemptedException; any other exception passes straight through.
        /// </summary>
        public static void ExecuteQueryWithIncrementalRetry(this ClientContext context, int retryCount, int delay)
        {
            int backoffInterval = delay;
            for (int retryAttempts = 0; retryAttempts < retryCount; retryAttempts++)
            {
                try
                {
                    context.ExecuteQuery();
                    return;
                }
                catch (WebException wex)
                {
                    HttpWebResponse response = wex.Response as HttpWebResponse;
                    if (response == null || (response.StatusCode != (HttpStatusCode)429 && response.StatusCode != HttpStatusCode.ServiceUnavailable))
                    {
                        throw;
                    }
                    int retryAfter;
                    Thread.Sleep(int.TryParse(response.Headers["Retry-After"], out retryAfter) ? retryAfter * 1000 : backoffInterval);
                    backoffInterval *= 2;
                }
            }
            throw new MaximumRetryAttemptedException(string.Format("Maximum retry attempts {0} have been attempted.", retryCount));
        }
    }

    public class MaximumRetryAttemptedException : Exception
    {
        public MaximumRetryAttemptedException(string message) : base(message)
        {
        }
    }
}
