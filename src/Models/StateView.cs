/*
 * Mutable view filled by StateMapper.Map. Unset fields keep their defaults: the primary button is
 * enabled, logout is shown, and Email and GatewayHost are empty.
 */
namespace TelvaLor.Ui.Models
{
    public class StateView
    {
        public AppState State;
        public string StatusText;
        public Tone StatusTone;
        public string DetailText;
        public Tone DetailTone;
        public string PrimaryText;
        public PrimaryAction PrimaryAction;
        public bool ShowDisconnect;
        public bool ShowDashboard;
        public bool ShowModeToggle;
        public bool ShowConnectionMode;
        public bool IsConnected;
        public bool TriggerHeal;
        public bool PrimaryEnabled = true;
        public string Email = "";
        public bool ShowLogout = true;
        public string GatewayHost = "";
    }
}
