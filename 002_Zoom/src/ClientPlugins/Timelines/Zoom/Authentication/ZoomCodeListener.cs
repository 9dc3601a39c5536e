/*
 * Runs a one-shot local HTTP endpoint that catches the OAuth redirect from Zoom and returns its
 * "code" query parameter. ListenForCode starts an HttpListener on the redirect URI and waits up to
 * two minutes for a request. On a timeout it stops the listener and throws. Otherwise it answers
 * the browser with a success page built by AuthenticationHtmlResponseBuilder, or with the error
 * text and status 400, then stops the listener.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using ClientPlugins.Timelines.Zoom.Models;

namespace ClientPlugins.Timelines.Zoom.Authentication
{
    public class ZoomCodeListener
    {
        public async Task<string> ListenForCode()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(ZoomConstants.ZoomRedirectUri);

            listener.Start();

            var contextTask = listener.GetContextAsync();

            string code;
            HttpListenerContext context;

            // Races the first incoming request against a two-minute delay; only that first request
            // is ever handled, and later ones are not served.
            var completedTask = await Task.WhenAny(contextTask, Task.Delay(TimeSpan.FromMinutes(2)));
            if (completedTask == contextTask)
            {
                context = await contextTask;
                // The code is read before the error check, so on an error redirect the method
                // still returns this value, which may be null.
                code = context.Request.QueryString["code"];
            }
            else
            {
                listener.Stop();
                listener.Close();
                throw new ZoomApiException(new TimeoutException("Response from ZOOM API timed out, please try again later."));
            }


            var response = context.Response;
            response.ContentType = "text/html; charset=utf-8";

            var error = context.Request.QueryString["error"];

            // A redirect with no "error" parameter counts as success.
            if (error == null)
            {
                var html = AuthenticationHtmlResponseBuilder.BuildDefaultHtmlTemplate(
                    "Success! You can now safely close this window and return back to ManicTime.");
                var buffer = Encoding.UTF8.GetBytes(html);
                response.ContentLength64 = buffer.Length;
                response.StatusCode = 200;
                await response.OutputStream.WriteAsync(buffer, 0, buffer.Length);

                // The short pause before Stop gives the written response time to reach the
                // browser.
                await Task.Delay(100);
                listener.Stop();
            }
            else
            {
                // The error text comes from the query string, so it is HTML-encoded before being
                // served under the text/html content type set above.
                var buffer = Encoding.UTF8.GetBytes(WebUtility.HtmlEncode(error));
                response.ContentLength64 = buffer.Length;
                response.StatusCode = 400;
                await response.OutputStream.WriteAsync(buffer, 0, buffer.Length);

                await Task.Delay(500);
                listener.Stop();
            }

            return code;

        }

        public static class AuthenticationHtmlResponseBuilder
        {
            private const string HtmlReponseCustomPageTemplate = @"
<html>
	<head>
		<meta charset=""utf-8"" />
		<meta http-equiv=""X-UA-Compatible"" content=""IE=edge"">
		<meta name=""viewport"" content=""width=device-width, initial-scale=1.0"" />
	</head>
	<body style='text-align:center; margin:0;font-family: ""Open Sans"", Arial, Helvetica, sans-serif;font-size:18px;font-weight: 300;'>		
		</div>
		<div style='margin-top: 30px;'>
			{0}
		</div>
	</body>
</html>
";
            public static string BuildDefaultHtmlTemplate(string messageContent)
            {
                // The message goes into the {0} slot. The template has no other braces, so any
                // literal brace added to it would have to be doubled.
                return string.Format(HtmlReponseCustomPageTemplate, messageContent);
            }
        }

    }
}
