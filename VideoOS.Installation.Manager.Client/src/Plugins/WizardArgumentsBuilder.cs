using System.Collections.Generic;
using VideoOS.Installation.Manager.Plugins.Sdk;

namespace VideoOS.Installation.Manager.Client.Plugins
{
    /// <summary>
    /// Collects command-line fragments for the installer; ShareUsageData is stored separately and
    /// is not included in Build.
    /// </summary>
    internal sealed class WizardArgumentsBuilder : IWizardArgumentsBuilder
    {
        private readonly List<string> _fragments = new();

        public bool ShareUsageData { get; set; }

        /// <summary>
        /// Blank fragments are dropped and the rest are trimmed, so Append("  /q ") then Append("")
        /// builds "/q".
        /// </summary>
        public IWizardArgumentsBuilder Append(string argument)
        {
            if (!string.IsNullOrWhiteSpace(argument))
            {
                _fragments.Add(argument.Trim());
            }

            return this;
        }

        /// <summary>
        /// Fragments are joined by single spaces and are not quoted, so a fragment that contains
        /// spaces stays as written.
        /// </summary>
        public string Build() => string.Join(" ", _fragments);

        /// <summary>
        /// The wizard notes the count before a step adds its fragments and cuts back to it when the
        /// user goes back to that step, so leaving it forward again does not add them twice.
        /// </summary>
        internal int Count => _fragments.Count;

        internal void RemoveFrom(int count) => _fragments.RemoveRange(count, _fragments.Count - count);
    }
}
