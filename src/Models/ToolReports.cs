/*
 * Supplies the per-tool protection list used to judge coverage. Of returns the report's own tool
 * array when it has entries; otherwise it builds one from the filtering and Cursor fields.
 * Relevant then keeps the tools that should count.
 */
using System.Collections.Generic;
using System.Linq;
using TelvaLor.Ui.Services;

namespace TelvaLor.Ui.Models
{
    public static class ToolReports
    {
        public static ToolReport[] Of(DoctorReport d)
        {
            if (d?.Tools != null && d.Tools.Length != 0)
            {
                return d.Tools;
            }

            FilterInfo filtering = d?.Filtering;
            List<ToolReport> tools = new List<ToolReport>();
            bool bypassed = filtering != null && filtering.Bypassed;
            bool isProtected = filtering != null && filtering.Protected;

            ToolReport claude = new ToolReport
            {
                Id = "claude",
                Name = "Claude",
                Entitled = true,
                On = isProtected
            };
            // Claude is always listed in the fallback. It is enabled only when protected and not
            // bypassed, and present when the Claude check passed or the desktop app is installed.
            claude.Enabled = isProtected && !bypassed;
            claude.Active = filtering != null && filtering.Active;
            claude.Installed = isProtected;
            claude.Present = (d != null && d.Claude?.Ok == true)
                || (filtering != null && filtering.DesktopInstalled);
            claude.AllowDisable = true;
            claude.Plan = filtering?.Egress?.Plan;
            tools.Add(claude);

            CursorInfo cursor = d?.Cursor;
            // Cursor is added only when allowed. Machine scope forbids disabling it, and an
            // uninstalled Cursor gets the plan "off".
            if (cursor != null && cursor.Allowed)
            {
                tools.Add(new ToolReport
                {
                    Id = "cursor",
                    Name = "Cursor",
                    Entitled = true,
                    On = cursor.Installed,
                    Enabled = cursor.Installed && !bypassed,
                    Active = cursor.Installed && filtering != null && filtering.Active,
                    Installed = cursor.Installed,
                    Scope = cursor.Scope ?? "",
                    Present = cursor.Present,
                    AllowDisable = cursor.Scope != "machine",
                    Plan = cursor.Installed ? (filtering != null ? filtering.Egress?.Plan : null) : "off"
                });
            }
            return tools.ToArray();
        }

        /// <summary>
        /// Keeps entitled tools that are present or switched on, and drops null entries.
        /// </summary>
        public static List<ToolReport> Relevant(IEnumerable<ToolReport> tools)
        {
            return tools.Where(t => t != null && t.Entitled && (t.Present || t.On)).ToList();
        }
    }
}
