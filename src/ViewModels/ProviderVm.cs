/*
 * Wraps a ByokProvider and exposes its Id and Label. ToString returns the Label, so a list that
 * renders items as text shows the label.
 */
using TelvaLor.Ui.Services;

namespace TelvaLor.Ui.ViewModels
{
    // One vendor, as the picker shows it.
    public class ProviderVm
    {
        public ByokProvider Model { get; }
        public ProviderVm(ByokProvider m) { Model = m; }
        public string Id    => Model.Id;
        public string Label => Model.Label;
        public override string ToString() => Model.Label;
    }
}
