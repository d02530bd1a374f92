/*
 * Shows the prerequisite checks for the selected products and enables the Next button only when
 * they pass. On navigation it rebuilds one row per selected product that has requirements, with a
 * status item for each enabled requirement. It then runs the check on a thread-pool thread through
 * the configuration helper's watchdog. Each status callback updates the matching item and
 * recomputes Next.
 */
using System.Windows;
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.UI.Core;
using VideoOS.Installer.Framework.UI.Properties;
using VideoOS.Installer.Framework.Utilities;
using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installer.Framework.UI.ViewModel;

public class RequirementsViewModel : BaseViewModel
{
    public class RequirementViewItem : ObservableObject
    {
        public ProductDefinition ProductDefinition { get; }

        public List<RequirementStatusViewItem> RequirementStatuses { get; set; }

        public RequirementViewItem(ProductDefinition productDefinition)
        {
            ProductDefinition = productDefinition;
            // Only requirements whose IsEnabled delegate returns true at construction become rows.
            // Their statuses are read from LastStatus before the handler's Reset is called.
            RequirementStatuses = productDefinition.RequirementHandler.Requirements
                .Where(r => r.IsEnabled.Invoke())
                .Select(r => new RequirementStatusViewItem(r))
                .ToList();
            productDefinition.RequirementHandler.Reset();
        }

        public RequirementStatusViewItem GetStatusViewItem(Requirement requirement)
        {
            // Returns null when the requirement is not one of this product's enabled rows.
            return RequirementStatuses.Where(r => r.Requirement == requirement).FirstOrDefault();
        }
    }

    public class RequirementStatusViewItem : ObservableObject
    {
        private static readonly VideoOSIconBuiltInSource OkIcon = new()
        {
            Icon = VideoOSIconBuiltInSource.Icons.ledGreen
        };

        private static readonly VideoOSIconBuiltInSource FailIcon = new()
        {
            Icon = VideoOSIconBuiltInSource.Icons.ledRed
        };

        /// <summary>
        /// Starts true and is cleared by the first Update, so each row shows as in progress until
        /// its result arrives.
        /// </summary>
        public bool IsWorking { get; set; } = true;

        public string Name { get; set; }

        public string Description { get; set; }

        public RequirementStatus Status { get; set; }

        public VideoOSIconSourceBase StatusIcon => Status == RequirementStatus.Ok ? OkIcon : FailIcon;

        internal Requirement Requirement { get; private set; }

        public RequirementStatusViewItem(Requirement requirement)
        {
            Name = requirement.Name;
            Description = requirement.Description;
            Status = requirement.LastStatus;
            Requirement = requirement;
        }

        public void Update(Requirement requirement)
        {
            Status = requirement.LastStatus;
            IsWorking = false;
            // StatusIcon is computed from Status, so its change must be raised explicitly
            // alongside the two stored properties.
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(IsWorking));
            OnPropertyChanged(nameof(StatusIcon));
        }
    }

    public string RequirementsTitle
    {
        get
        {
            return InstallerResources.ProductName + " " + Resources.Prerequisites;
        }
    }

    public List<ProductDefinition> SelectedDefinitions { get; private set; }

    public List<RequirementViewItem> RequirementViewItems { get; set; }

    public RequirementsViewModel()
    {
    }

    public override void OnNavigatedTo()
    {
        base.OnNavigatedTo();
        NavigationState.CanMoveNext = false;
        System.Collections.Generic.IEnumerable<ProductDefinition> selectedProducts = LoadRequirements();
        // The id of the calling thread is captured here and passed to the watchdog. The watchdog
        // also gets the full selected product list, including products that have no rows.
        var tid = System.Environment.CurrentManagedThreadId;
        System.Threading.ThreadPool.QueueUserWorkItem(nil =>
        {
            ConfigurationHelper.WatchDog.CheckProductsRequirements(selectedProducts, OnRequirementStatusChange, tid);
        });
    }

    private System.Collections.Generic.IEnumerable<ProductDefinition> LoadRequirements()
    {
        var selectedProducts = Singleton<ConfigurationHelper>.Instance.SelectedProducts;
        // Each call replaces the list and builds new row items, which calls Reset on every listed
        // product's handler again.
        RequirementViewItems = selectedProducts
            .Where(pd => pd.RequirementHandler != null && pd.RequirementHandler.Requirements != null &&
                         pd.RequirementHandler.Requirements.Count > 0)
            .Select(pd => new RequirementViewItem(pd))
            .ToList();
        return selectedProducts;
    }

    private void OnRequirementStatusChange(Requirement requirement, ProductDefinition productDefinition)
    {
        // Both lookups tolerate null, so a callback for a product or requirement without a row
        // updates nothing but still recomputes Next.
        RequirementViewItem reqViewItem =
            RequirementViewItems.Where(r => r.ProductDefinition == productDefinition).FirstOrDefault();
        var statusViewItem = reqViewItem?.GetStatusViewItem(requirement);
        statusViewItem?.Update(requirement);
        // The check reads each requirement's LastStatus rather than the row's Status. With no rows
        // at all, All returns true and Next is enabled. For example, if one of two products has a
        // row reporting anything but Ok, Next stays disabled.
        NavigationState.CanMoveNext = RequirementViewItems.All(r =>
            r.RequirementStatuses.All(rs => rs.Requirement.LastStatus == RequirementStatus.Ok));
    }

    /// <summary>
    /// The page is offered only if some displayed product has at least one enabled requirement. A
    /// product whose requirements are all disabled still gets a row but does not count.
    /// </summary>
    public override bool CanNavigateTo()
    {
        LoadRequirements();
        if (RequirementViewItems != null)
        {
            if (RequirementViewItems.Any(rvi => rvi.ProductDefinition.RequirementHandler != null &&
                                                rvi.ProductDefinition.RequirementHandler.Requirements != null &&
                                                rvi.ProductDefinition.RequirementHandler.Requirements
                                                    .Where(r => r.IsEnabled()).Any()))
            {
                return true;
            }
        }

        return false;
    }
}
