/*
 * Checks the address rules in Rules and the staged loading clock of WindowReadiness. The Rules
 * checks pass strings straight in. WindowReadiness gets a clock delegate that reads a field the
 * test moves forward, so expiry is checked without waiting.
 */
using System;
using Xunit;

public class RulesTests {
    /// <summary>
    /// A 43-character token of letters, digits, underscore and hyphen; the setup checks below
    /// shorten or alter it to see where SafeSetup stops accepting.
    /// </summary>
    private const string Token = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJ_-01234";

    [Fact]
    public void SafePageTakesThePortalsAndTunnelsAndLocalSetupOnlyWhenAllowed() {
        Assert.True(Rules.SafePage("https://portal.example/login/", false));
        Assert.True(Rules.SafePage("https://legacy-portal.example/x", false));
        Assert.True(Rules.SafePage("https://calm-river-blue-stone.trycloudflare.com/", false));
        // Userinfo, an explicit port and plain http each reject a portal host that is otherwise
        // allowed.
        Assert.False(Rules.SafePage("https://user@portal.example/", false));
        Assert.False(Rules.SafePage("https://portal.example:8443/", false));
        Assert.False(Rules.SafePage("http://portal.example/", false));
        // Only one label in front of trycloudflare.com is accepted; two labels are refused.
        Assert.False(Rules.SafePage("https://a.b.trycloudflare.com/", false));
        Assert.False(Rules.SafePage("https://evil.example/", false));
        Assert.False(Rules.SafePage("/login/", false));
        Assert.False(Rules.SafePage(null, false));
        // The second argument allows only the exact loopback address on port 8000; the localhost
        // name and any other port stay refused even when it is true.
        Assert.False(Rules.SafePage("http://127.0.0.1:8000/", false));
        Assert.True(Rules.SafePage("http://127.0.0.1:8000/", true));
        Assert.False(Rules.SafePage("http://localhost:8000/", true));
        Assert.False(Rules.SafePage("http://127.0.0.1:8001/", true));
    }

    [Fact]
    public void SafeSetupWantsTheLocalSetupPathWithALongTokenAndNoQuery() {
        Assert.True(Rules.SafeSetup("http://127.0.0.1:8000/setup#" + Token));
        // A query string, a 39-character token, a dot in the token, another path or a tunnel host
        // each fail.
        Assert.False(Rules.SafeSetup("http://127.0.0.1:8000/setup?x=1#" + Token));
        Assert.False(Rules.SafeSetup("http://127.0.0.1:8000/setup#" + Token.Substring(0, 39)));
        Assert.False(Rules.SafeSetup("http://127.0.0.1:8000/setup#" + Token.Replace('_', '.')));
        Assert.False(Rules.SafeSetup("http://127.0.0.1:8000/login#" + Token));
        Assert.False(Rules.SafeSetup("https://calm-river.trycloudflare.com/setup#" + Token));
    }

    [Fact]
    public void PaymentTakesStripeAndOnlyPayPalSubscriptions() {
        Assert.True(Rules.Payment("https://checkout.stripe.com/c/pay"));
        Assert.True(Rules.Payment("https://billing.stripe.com/p/session"));
        // PayPal counts only under /webapps/billing/subscriptions, with or without the trailing
        // slash and on the sandbox host too.
        Assert.True(Rules.Payment("https://www.paypal.com/webapps/billing/subscriptions"));
        Assert.True(Rules.Payment("https://www.sandbox.paypal.com/webapps/billing/subscriptions/"));
        Assert.False(Rules.Payment("https://www.paypal.com/webapps/billing/other"));
        // Stripe hosts count only over https, on the default port and without userinfo.
        Assert.False(Rules.Payment("http://checkout.stripe.com/c/pay"));
        Assert.False(Rules.Payment("https://checkout.stripe.com:444/c/pay"));
        Assert.False(Rules.Payment("https://me@checkout.stripe.com/c/pay"));
    }

    [Fact]
    public void ConnectionKeepsSafePagesAndFallsBackToThePortalLogin() {
        Assert.Equal("https://calm-river.trycloudflare.com/", Rules.Connection("https://calm-river.trycloudflare.com/"));
        Assert.Equal("https://portal.example/login/", Rules.Connection(null));
        // Even a setup address that SafeSetup accepts falls back to the login here.
        Assert.Equal("https://portal.example/login/", Rules.Connection("http://127.0.0.1:8000/setup#" + Token));
        Assert.Equal("https://portal.example/login/", Rules.Connection("https://evil.example/"));
    }

    [Fact]
    public void QuoteWrapsAndDropsInnerQuotes() {
        Assert.Equal("\"C:\\Panel\\x.py\"", Rules.Quote("C:\\Panel\\x.py"));
        // Inner double quotes are dropped, not escaped, so the text a "b" comes out as "a b"
        // inside one pair of quotes.
        Assert.Equal("\"a b\"", Rules.Quote("a \"b\""));
    }
}

public class WindowReadinessTests {
    /// <summary>
    /// The clock the readiness reads; tests push it forward instead of sleeping.
    /// </summary>
    private DateTime now = new DateTime(2026, 1, 1);

    [Fact]
    public void StagesExpireOnTheirOwnClockAfter30Or180Seconds() {
        var readiness = new WindowReadiness(() => now);
        Assert.Equal("browser", readiness.Kind);
        Assert.Equal("Opening Voxel Panel…", readiness.Title);
        now = now.AddSeconds(29.9);
        Assert.False(readiness.Expired());
        // Expiry happens at the limit itself: at 29.9 s the stage is still live, and at 30.0 s it
        // has expired.
        now = now.AddSeconds(0.1);
        Assert.True(readiness.Expired());

        // Begin restarts the clock, so the service stage's 180 seconds count from here, not from
        // construction.
        readiness.Begin("service");
        Assert.Equal("Starting your local workspace…", readiness.Title);
        now = now.AddSeconds(179.9);
        Assert.False(readiness.Expired());
        now = now.AddSeconds(0.1);
        Assert.True(readiness.Expired());

        // The page stage starts fresh even though the service stage had expired, and it uses the
        // 30-second limit.
        readiness.Begin("page");
        Assert.Equal("Loading your dashboard…", readiness.Title);
        Assert.False(readiness.Expired());
        now = now.AddSeconds(30);
        Assert.True(readiness.Expired());
    }

    [Fact]
    public void FailedAndReadyNeverExpire() {
        var readiness = new WindowReadiness(() => now);
        // Fail sets the recovery title and keeps the given detail, and even an hour later it does
        // not expire.
        readiness.Fail("gone");
        now = now.AddHours(1);
        Assert.False(readiness.Expired());
        Assert.Equal("Let's get your workspace back.", readiness.Title);
        Assert.Equal("gone", readiness.Detail);

        readiness.Begin("page");
        readiness.ShowPage();
        now = now.AddHours(1);
        Assert.True(readiness.Ready);
        Assert.False(readiness.Expired());
    }
}
