/*
 * Tests WorkspaceTagsService: adding and removing tags on workspace paths, its JSON round trip,
 * and its rejection of bad input.
 */
using System.Text.Json;
using StartScreen.Services;
using Xunit;

namespace StartScreen.Tests
{
    public class WorkspaceTagsServiceTests
    {
        [Fact]
        public void ChangeTags_AddsRemovesAndSurvivesARoundTrip()
        {
            var service = new WorkspaceTagsService();
            // The duplicate "api" collapses into "Api", the first spelling given.
            service.ChangeTags(new[] { @"C:\src\App.sln", @"C:\src\Web\" }, "web, Api, api", remove: false);
            // Removing the tag from App.slnx also removes it from App.sln, so the two are expected
            // to share tags. Lookups also ignore letter case, slash direction and a trailing
            // separator.
            service.ChangeTags(new[] { @"C:\src\App.slnx" }, "WEB", remove: true);

            var restored = WorkspaceTagsService.Deserialize(service.Serialize());
            Assert.Equal(new[] { "Api" }, restored.GetTags(@"c:/src/app.sln"));
            Assert.Equal(new[] { "Api", "web" }, restored.GetTags(@"C:\src\Web"));
            Assert.Equal(new[] { "Api", "web" }, restored.AvailableTags);
            Assert.True(restored.Matches(@"C:\src\Web", "api, WEB"));
            Assert.False(restored.Matches(@"C:\src\App.sln", "web"));
        }

        [Fact]
        public void ChangeTagsAndDeserialize_RejectInvalidInput()
        {
            var service = new WorkspaceTagsService();
            Assert.Throws<System.ArgumentException>(() => service.ChangeTags(new[] { @"C:\a" }, " , ", remove: false));
            // One blank path fails the whole call, so nothing is stored for C:\a either, and
            // AvailableTags stays empty.
            Assert.Throws<System.ArgumentException>(() => service.ChangeTags(new[] { @"C:\a", " " }, "x", remove: false));
            Assert.Empty(service.AvailableTags);
            // A null tag and a document with no Workspaces both throw JsonException, while an
            // empty string gives an empty service.
            Assert.Throws<JsonException>(() => WorkspaceTagsService.Deserialize("{\"Workspaces\":{\"C:\\\\a\":[null]}}"));
            Assert.Throws<JsonException>(() => WorkspaceTagsService.Deserialize("{}"));
            Assert.Empty(WorkspaceTagsService.Deserialize("").AvailableTags);
        }
    }
}
