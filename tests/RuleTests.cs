/*
 * Checks the programs' rules directly by loading each built executable as an assembly and invoking
 * its methods by reflection, with no process started. Method finds a type named exactly like the
 * program and a method of any visibility. Call passes null as the target for static methods and an
 * uninitialized instance otherwise. It turns an exception thrown inside the method into its
 * message, so a rejection reason and a normal return value can be asserted the same way.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>The rules behind the pins, called by reflection on the built programs.</summary>
public class RuleTests {
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    static MethodInfo Method(string part, string name, string method) {
        // GetType with true throws if the program has no type of that exact name; GetMethod
        // returns null for a missing method, and Call then fails on it.
        return Assembly.LoadFrom(Run.Exe(part, name)).GetType(name, true).GetMethod(method, Any);
    }

    static object Call(MethodInfo method, params object[] args) {
        // GetUninitializedObject runs no constructor, so an instance rule sees only default field
        // values.
        object target = method.IsStatic ? null : FormatterServices.GetUninitializedObject(method.DeclaringType);
        try { return method.Invoke(target, args); } catch (TargetInvocationException e) { return e.InnerException.Message; }
    }

    /// <summary>
    /// Template for one seat: {0} is the seat number, {1} the suffix of nickname and id, {2} the
    /// dealer flag, {3} and {4} the small and big blind flags. Doubled braces are literal JSON
    /// braces.
    /// </summary>
    const string Seat = "{{\"SeatNmb\":{0},\"Nickname\":\"P{1}\",\"PlayerID\":\"P{1}\",\"Stacksize\":\"100\",\"IsDealer\":{2},\"PocketCards\":\"\",\"PostedSmallBlind\":{3},\"PostedBigBlind\":{4},\"IsHero\":false,\"IsSittingOut\":false}}";
    /// <summary>
    /// Two seats: seat 0 is dealer and posts the small blind, and seat 1 posts the big blind.
    /// Validate accepts this and returns null.
    /// </summary>
    static readonly string Start = "{\"Room\":\"WePoker\",\"GameNumber\":12,\"Date\":\"2026-12-13T10:00:00Z\",\"TableHwnd\":100,\"TableName\":\"WPK_5\",\"TableSize\":6,\"Currency\":\"Yuan\",\"BBAmount\":\"2\",\"SBAmount\":\"1\",\"Ante\":\"0\",\"Straddle\":\"0\",\"Seats\":["
        + string.Format(Seat, 0, 1, "true", "true", "false") + "," + string.Format(Seat, 1, 2, "false", "false", "true") + "]}";

    [Theory]
    [InlineData("007_part", "HudPacketExternal")]
    [InlineData("008_part", "HudPacket")]
    public void HudPacketValidatesRequests(string part, string name) {
        MethodInfo validate = Method(part, name, "Validate");
        // Each request is parsed into a dictionary and passed to Validate together with its kind.
        Func<string, string, object> check = (kind, json) => Call(validate, kind, new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json));
        Assert.Null(check("start", Start));
        // The flop repeats the ace of spades.
        Assert.Equal("board_rejected", check("deal", "{\"GameNumber\":1,\"Street\":\"Flop\",\"Board\":\"AsAsKd\",\"Pot\":\"3\"}"));
        // A check that carries an amount of 1 is refused.
        Assert.Equal("action_rejected", check("action", "{\"GameNumber\":1,\"SeatNmb\":0,\"Type\":\"Check\",\"IsAllin\":false,\"Amount\":\"1\",\"Pot\":\"3\"}"));
        // Only seat 1 has a false dealer flag, so this makes both seats dealers.
        Assert.Equal("forced_seats_rejected", check("start", Start.Replace("\"IsDealer\":false", "\"IsDealer\":true")));
        // The same seats sent with kind history are refused, so the kind changes which checks
        // apply.
        Assert.Equal("forced_seats_rejected", check("history", Start));
        Assert.Equal("opening_rejected", check("start", Start.Replace("WPK_5", "PMS_AA_5")));
    }

    [Fact]
    public void NewsWebViewLetsThroughOnlyThePortalAndTheVideoHosts() {
        MethodInfo trusted = Method("001_part", "NewsWebView", "Trusted"), resource = Method("001_part", "NewsWebView", "Resource");
        const string Page = "https://news-portal.example/news/topic?id=0123456789abcdef0123456789abcdef";
        // Trusted accepts the exact https page with its id query, on the default port and with no
        // user info.
        Assert.Equal(true, Call(trusted, Page));
        // Refused: plain http, an explicit port, user info, another portal path and another host.
        foreach (string refused in new[] { Page.Replace("https:", "http:"), Page.Replace(".example/", ".example:8443/"), Page.Replace("https://", "https://user@"), "https://news-portal.example/news/other", "https://other.example/news/topic" })
            Assert.Equal(false, Call(trusted, refused));
        // Resource accepts portal stylesheet and API paths, the two video hosts, portal blob URLs
        // and data URLs.
        foreach (string allowed in new[] { "https://news-portal.example/news/topic.css", "https://news-portal.example/api/news/v1/articles?id=1", "https://www.youtube-nocookie.com/embed/x", "https://i.ytimg.com/vi/x.jpg", "blob:https://news-portal.example/1", "data:image/png;base64,AA==" })
            Assert.Equal(true, Call(resource, allowed));
        // Refused: other portal paths, non-default ports, other hosts, plain http and user info,
        // on the portal and on a video host alike.
        foreach (string refused in new[] { "https://news-portal.example/account", "https://news-portal.example:444/news/topic.css", "https://other.example/news/x.js", "http://www.youtube.com/", "https://www.youtube.com:8443/", "https://user@www.youtube.com/" })
            Assert.Equal(false, Call(resource, refused));
    }

    [Fact]
    public void LiveWebViewTrustsOnlyItsVirtualHost() {
        MethodInfo trusted = Method("002_part", "LiveWebView", "Trusted");
        // Only https on the default port of lorrilix-live.local passes; http, an explicit port,
        // another host and a file URL do not.
        Assert.Equal(true, Call(trusted, "https://lorrilix-live.local/live/index.html"));
        foreach (string refused in new[] { "http://lorrilix-live.local/live/index.html", "https://lorrilix-live.local:8443/live/index.html", "https://other.local/live/index.html", "file:///live/index.html" })
            Assert.Equal(false, Call(trusted, refused));
    }
}
