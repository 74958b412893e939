/*
 * Follows the WebView's page loads. A progress bar shows while a page loads, and a failed
 * main-frame load hides it and shows the error page. A link stays in the WebView only when its
 * host ends with an AppUrls entry.
 */
using Android.Graphics;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace BrivaVel;

public class LorritiaWebViewClient : WebViewClient
{
    private readonly MainActivity activity;
    private readonly Action showErrorPage;
    private readonly ProgressBar progressBar;
    private string userAgent;

    public LorritiaWebViewClient(MainActivity activity, Action showErrorPage, ProgressBar progressBar)
    {
        this.activity = activity;
        this.showErrorPage = showErrorPage;
        this.progressBar = progressBar;
    }

    public void SetUA(string ua)
    {
        userAgent = ua;
    }

    public override void OnPageStarted(WebView view, string url, Bitmap favicon)
    {
        // This is set again at each page start, so SetUA has to come before the first load; until
        // then userAgent is null, which concatenation treats as empty, leaving only a space and
        // the IsApp marker.
        view.Settings.UserAgentString = userAgent + " " + Constants.IsApp;
        progressBar.Visibility = ViewStates.Visible;
        base.OnPageStarted(view, url, favicon);
    }

    public override void OnPageFinished(WebView view, string url)
    {
        progressBar.Visibility = ViewStates.Invisible;
        base.OnPageFinished(view, url);
    }

    public override void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
    {
        // Failures of subresources, such as images, are ignored.
        if (request.IsForMainFrame)
        {
            progressBar.Visibility = ViewStates.Invisible;
            showErrorPage();
        }
    }

    // Links to hosts outside the app open in the phone's browser.
    public override bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
    {
        if (Constants.AppUrls.Any(s => (request.Url.Host ?? "").ToLower().EndsWith(s))) { return false; }
        activity.LoadUrlInExternalApp(request.Url.ToString());
        return true;
    }
}
