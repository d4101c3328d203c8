/*
 * Checks ToolReports: Of returns the report's own tool array when there is one and otherwise
 * builds a list from the filtering and cursor sections, and Relevant filters a list down to the
 * tools that matter.
 */
using System.Linq;
using TelvaLor.Ui.Models;
using TelvaLor.Ui.Services;
using Xunit;

namespace TelvaLor.Ui.Tests
{
    public class ToolReportsTests
    {
        [Fact]
        public void ReportedToolsAreUsedAsGiven()
        {
            var tools = new[] { new ToolReport { Id = "x" } };
            Assert.Same(tools, ToolReports.Of(new DoctorReport { Tools = tools }));
        }

        [Fact]
        public void SynthesizesClaudeAndAnAllowedCursor()
        {
            // With no report at all, a single claude entry is built.
            Assert.Equal("claude", Assert.Single(ToolReports.Of(null)).Id);

            var d = new DoctorReport
            {
                Filtering = new FilterInfo { Protected = true, Active = true },
                Cursor = new CursorInfo { Allowed = true, Installed = true, Scope = "machine" },
            };
            ToolReport[] tools = ToolReports.Of(d);
            // With filtering protected and active, the built claude entry is on, enabled and
            // active.
            Assert.True(tools[0].On && tools[0].Enabled && tools[0].Active);
            Assert.Equal("cursor", tools[1].Id);
            // An allowed, installed Cursor is added second, with AllowDisable false.
            Assert.False(tools[1].AllowDisable);

            d.Cursor.Allowed = false;
            Assert.DoesNotContain(ToolReports.Of(d), t => t.Id == "cursor");
        }

        [Fact]
        public void RelevantKeepsEntitledToolsThatArePresentOrOn()
        {
            var tools = new[]
            {
                new ToolReport { Id = "present", Entitled = true, Present = true },
                new ToolReport { Id = "on", Entitled = true, On = true },
                new ToolReport { Id = "absent", Entitled = true },
                new ToolReport { Id = "refused", Present = true, On = true },
                null,
            };
            // A tool must be entitled and either present or on; the unentitled entry and the null
            // are dropped, and order is kept.
            Assert.Equal(new[] { "present", "on" }, ToolReports.Relevant(tools).Select(t => t.Id));
        }
    }
}
