/*
 * Checks the MobileErrorCode that the client puts into LastError when it lacks a user name or a
 * current station and database. These tests are outside the StandIn collection, so no local server
 * is started for them.
 */
using System;
using SyvaBex.Cloud.REST;
using Xunit;

namespace SyvaBex.Cloud.REST.Tests
{
    public class ClientErrorTests
    {
        [Fact]
        public void AuthorizeBeforeAnySignInNeedsAUserName()
        {
            var client = new SyvaBexCloudClient();

            // Authorize() without arguments signs in again with the last user and password; none
            // has been given, so it fails with UserNameMissing.
            Assert.False(client.Authorize());
            Assert.Equal((int)MobileErrorCode.UserNameMissing, client.LastError.ErrorCode);
        }

        /// <summary>
        /// Each entry pairs a call with the empty result it should give: an empty string for a URL,
        /// length 0 for a download.
        /// </summary>
        public static TheoryData<Func<SyvaBexCloudClient, object>, object> CallsOnTheCurrentDatabase()
        {
            return new TheoryData<Func<SyvaBexCloudClient, object>, object>
            {
                { c => c.GetPDFUrl(1), "" },
                { c => c.DownloadPDFData(1).Length, 0 },
                { c => c.GetProductImageUrl(1, 0), "" },
                { c => c.DownloadProductImageData(1, 0).Length, 0 },
                { c => c.GetCategoryImageUrl("Fruit"), "" },
                { c => c.DownloadCategoryImageData("Fruit").Length, 0 },
            };
        }

        [Theory]
        [MemberData(nameof(CallsOnTheCurrentDatabase))]
        public void CallsOnTheCurrentDatabaseNeedAStationAndDatabase(Func<SyvaBexCloudClient, object> call, object empty)
        {
            // Only the station is set, so every call lacks CurrentDatabase.
            var client = new SyvaBexCloudClient { CurrentStation = "Main" };

            Assert.Equal(empty, call(client));
            Assert.Equal((int)MobileErrorCode.CurrentStationOrDatabaseMissing, client.LastError.ErrorCode);
        }
    }
}
