/*
 * Exercises Lic directly against T's temporary licence folder. It covers online rechecks, against
 * either the refusing stub server or a closed port, and the offline rules for stored keys, the
 * clock and the install id.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

public class LicTests
{
    [Fact]
    public void RefusedRecheckDropsStoredKey()
    {
        T.Fresh("code=" + T.KEY + "\nlast_ok=1\n");
        using (var s = new LicenseServer())
        {
            Environment.SetEnvironmentVariable("LAZER_LICENSE_SERVER", s.Url);
            Assert.Equal(LicenseServer.REFUSAL, Lic.Recheck());
            // Recheck asks check first and then tries activate with the same key before giving up.
            Assert.Equal(new[] { "check:" + T.KEY, "activate:" + T.KEY }, s.Asked);
        }
        Assert.DoesNotContain("code=", T.LicDat());
        Assert.DoesNotContain("last_ok=", T.LicDat());
    }

    [Fact]
    public void UnreachableServerKeepsKey()
    {
        T.Fresh("code=" + T.KEY + "\n");
        // Disposing the server at once leaves its URL on a closed port, so Recheck cannot reach it
        // and returns null.
        using (var s = new LicenseServer()) Environment.SetEnvironmentVariable("LAZER_LICENSE_SERVER", s.Url);
        Assert.Null(Lic.Recheck());
        Assert.Equal(T.KEY, Lic.StoredKey());
    }

    [Fact]
    public void OfflineRules()
    {
        T.Fresh(null);
        Assert.Equal(Lic.NOT_ACTIVATED, Lic.Evaluate().State);
        T.Fresh("code=abc.def\n");
        Assert.Equal(Lic.INVALID, Lic.Evaluate().State);
        T.Fresh("code=" + T.KEY + "\n");
        Assert.Equal(Lic.INVALID, Lic.Evaluate().State);

        // часы назад не идут
        long ahead = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 3600000;
        T.Fresh("last_seen=" + ahead + "\n");
        // last_seen is one hour ahead of the clock, and Now returns it instead of the earlier
        // system time.
        Assert.Equal(ahead, Lic.Now());

        T.Fresh(null);
        string id = Lic.InstallId();
        Assert.Matches(new Regex("^P[0-9a-f]{31}$"), id);
        Assert.Equal(id, Lic.InstallId());
        Assert.True(File.Exists(Path.Combine(T.DIR, "mid")));
    }
}
