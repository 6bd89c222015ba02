using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Mvc.Filters;
using Rebex.SftpServer.AdminWeb;


/*
    This class is a simple wrapper for Microsoft.AspNetCore.Antiforgery.IAntiforgery. Its sole purpose is to solve the incompatibility between
    the IAntiforgery CRSF token check on form problems and the Angular webapp.
*/
public class XsrfCookieFilter : ResultFilterAttribute
{
    private IAntiforgery antiforgery;
    protected IAntiforgery Antiforgery { get => antiforgery; set => antiforgery = value; }

    public XsrfCookieFilter(IAntiforgery antiforgery)
    {
        Antiforgery = antiforgery;
        return;
    }

    /// <summary>
    /// Runs before every MVC result, so each response re-issues the anti-forgery cookie pair and
    /// exposes the request token under the header name the client sends back.
    /// </summary>
    public override void OnResultExecuting(ResultExecutingContext context)
    {
        AntiforgeryTokenSet tokens = Antiforgery.GetAndStoreTokens(context.HttpContext);
        // HttpOnly is off so client script can read this cookie and copy it into the request
        // header; an HttpOnly cookie would leave it unreadable.
        context.HttpContext.Response.Cookies.Append(Startup.XsrfHeaderTokenName, tokens.RequestToken,
            new Microsoft.AspNetCore.Http.CookieOptions { HttpOnly = false });
        return;
    }
}
