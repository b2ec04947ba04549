/*
 * Unit checks of two Utils helpers, with no server. One is which error text a response yields. The
 * other is how a refresh date, given either as Unix seconds or in compact UTC form, becomes a
 * delay from a fixed current time.
 */
using System;
using System.Net;
using Lorvevo.Core.Resources;
using Lorvevo.Models;
using Xunit;

namespace Lorvevo.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void ErrorMessageIsShownOnlyWhenMeantForTheUser()
        {
            var shown = new ResponseResultGeneric<bool> { StatusCode = HttpStatusCode.BadRequest, ErrorMessage = "Quota exceeded", ShowToUser = true };
            var hidden = new ResponseResultGeneric<bool> { StatusCode = HttpStatusCode.BadRequest, ErrorMessage = "stack trace", ShowToUser = false };

            // ShowToUser decides between the server's text and the generic string, and a null
            // result gives the supplied fallback.
            Assert.Equal("Quota exceeded", Utils.GetResponseErrorMessage(shown));
            Assert.Equal(CommonStrings.toast_error_something_wrong, Utils.GetResponseErrorMessage(hidden));
            Assert.Equal("custom", Utils.GetResponseErrorMessage<bool>(null, "custom"));
        }

        [Fact]
        public void RefreshFireDateReadsBothDateFormsAndFallsBackForPastDates()
        {
            var now = new DateTimeOffset(2026, 12, 18, 10, 0, 0, TimeSpan.Zero);
            var inOneHour = now.AddHours(1);

            // Unix seconds one hour after now give a delay of one hour.
            Assert.Equal(TimeSpan.FromHours(1), Utils.ComputeRefreshFireDate(inOneHour.ToUnixTimeSeconds().ToString(), now));
            // The compact form two hours after now gives two hours.
            Assert.Equal(TimeSpan.FromHours(2), Utils.ComputeRefreshFireDate("20261218T120000Z", now));
            // A time one hour in the past falls back to a delay of 30 minutes.
            Assert.Equal(TimeSpan.FromMinutes(30), Utils.ComputeRefreshFireDate("20261218T090000Z", now));
        }
    }
}
