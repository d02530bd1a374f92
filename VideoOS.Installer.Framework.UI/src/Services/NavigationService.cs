/*
 * Runs the installer's page flow over a NavigationMap whose nodes are keyed by view model type and
 * linked by NextNode, and asks the factory for each type's view model. NavigateTo and
 * SetFirstViewModel jump to a node, MoveNext walks forward skipping steps the map rejects, and
 * MovePrevious returns along a history stack. Each move updates the current node, the history and
 * CurrentViewModel, then calls OnNavigation. Exceptions from validation, from step checks and from
 * navigation callbacks send the flow to the error page.
 */
using System.Diagnostics;
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.UI.Core;
using VideoOS.Installer.Framework.UI.ViewModel;
using VideoOS.Installer.Framework.Utilities;

namespace VideoOS.Installer.Framework.UI.Services
{
    public class NavigationService : ObservableObject, INavigationService
    {
        private readonly Func<Type, BaseViewModel> _viewModelFactory;

        /// <summary>
        /// Holds only the nodes actually shown, so steps that were skipped are not revisited when
        /// going back.
        /// </summary>
        private Stack<NavigationNode<Type>> _navigationHistory;
        private BaseViewModel _currentViewModel;
        private NavigationMap _navigationGraph ;
        private NavigationNode<Type> _currentNode;

        public event NavigationChangeEventHandler<BaseViewModel> Navigation;

        public NavigationMap NavigationGraph { get => _navigationGraph; }

        internal Func<Type, BaseViewModel> ViewModelFactory { get => _viewModelFactory; }
        public BaseViewModel CurrentViewModel
        {
            get => _currentViewModel;
            private set
            {
                if (_currentViewModel != value) {
                    _currentViewModel = value;
                    OnPropertyChanged(nameof(CurrentViewModel));
                }
            }
        }

        /// <summary>
        /// Leaves the factory null. Every navigation method calls the factory, so navigating
        /// requires the other constructor.
        /// </summary>
        public NavigationService()
        {
            _currentViewModel = null;
            _viewModelFactory = null;
            _currentNode = null;
            _navigationHistory = new Stack<NavigationNode<Type>>();
            _navigationGraph = new NavigationMap();
        }

        public NavigationService(Func<Type, BaseViewModel> viewModelFactory) : this()  {
            _viewModelFactory = viewModelFactory;
        }

        public void NavigateTo<TViewModel>() where TViewModel : BaseViewModel
        {
            Type viewType = typeof(TViewModel);

            Trace.WriteLine($"[NavigationService]::{nameof(NavigateTo)}<{viewType.Name}> From:[" +
                $"{_currentViewModel?.GetType().Name??"N/A"}] => To:[{viewType.Name}]");

            var destination = _viewModelFactory(viewType);
            var node = _navigationGraph.GetNode<TViewModel>();
            
            // A type with no node in the map leaves the current page unchanged and gives no
            // message.
            if(node != null)
            {
                var vm = CurrentViewModel;
                // The error page is matched by type name and skips the current page's IsValid, so
                // an error can be shown even from a page that fails validation. With no current
                // page, the move is allowed.
                var isValid = (typeof(TViewModel).Name == typeof(ErrorViewModel).Name || (vm?.IsValid() ?? true));
                if (isValid) {
                    _currentNode = node;
                    _navigationHistory.Push(node);
                    CurrentViewModel = destination;
                    OnNavigation(destination);
                }
            }
        }

        /// <summary>
        /// The action runs after NavigateTo returns, even if no move took place, so OnNavigatedTo
        /// and the Navigation handlers have already run.
        /// </summary>
        public void NavigateTo<T>(Action<T> action) where T : BaseViewModel
        {
            NavigateTo<T>();
            var viewModel = (T)_viewModelFactory(typeof(T));
            action(viewModel);
        }

        public void SetFirstViewModel<TViewModel>() where TViewModel : BaseViewModel
        {
            NavigateTo<TViewModel>();
        }

        /// <summary>
        /// Unlike the generic overload, this does not check the current page's IsValid.
        /// </summary>
        public void SetFirstViewModel(Type viewModelType)
        {
            var destination = _viewModelFactory(viewModelType);
            var node = _navigationGraph.GetNode(viewModelType);

            Trace.WriteLine($"[NavigationService]::{nameof(SetFirstViewModel)} From:[" +
                $"{_currentViewModel?.GetType().Name ?? string.Empty}] => To:[{viewModelType.Name}]");

            if (node != null) {
                _currentNode = node;
                _navigationHistory.Push(node);
                CurrentViewModel = destination;
                OnNavigation(destination);
            }
        }

        /// <summary>
        /// Does nothing when there is no current node or it has no NextNode. A false IsValid keeps
        /// the page in place without any message.
        /// </summary>
        public void MoveNext() {
            if (_currentNode != null && _currentNode.NextNode != null) {

                var valid = false;
                try
                {
                    valid = CurrentViewModel.IsValid();
                }catch(Exception e)
                {
                    NavigateToErrorViewModel(e);
                    return;
                }

                if(valid) {
                    Trace.WriteLine($"[NavigationService]::{nameof(MoveNext)} From:[" +
                        $"{_currentViewModel?.GetType().Name??string.Empty}] => To:[{_currentNode.NextNode.Key.Name}]");

                    var destination = CurrentViewModel;
                    var node = _currentNode;
                    var configurationHelper = Singleton<ConfigurationHelper>.Instance;

                    bool canNavigationTo = false;
                    // For example, from A with A→B→C and B rejected by the map, the loop builds B,
                    // rejects it, then accepts C. Only C is pushed, so Back from C returns to A.
                    do {
                        node = node.NextNode;
                        destination = _viewModelFactory(node.Key);

                        try
                        {
                            canNavigationTo = _navigationGraph.CanNavigateTo(node, destination);
                        }catch(Exception e)
                        {
                            // The error page is shown and no later step is tried.
                            NavigateToErrorViewModel(e);
                            return;
                        }
                    } while (!canNavigationTo);

                    _currentNode = node;
                    _navigationHistory.Push(_currentNode);
                    CurrentViewModel = destination;

                    OnNavigation(CurrentViewModel);
                }
            }
        }

        public void MovePrevious() {
            // The first entry is never popped, so Back on the first page does nothing.
            if (_navigationHistory.Count > 1) {
                _navigationHistory.Pop();
                
                // Uses Peek, not Pop, so the previous node stays on the stack as the new current
                // entry. Going back never calls IsValid.
                var node = _navigationHistory.Peek();
                _currentNode = node;

                Trace.WriteLine($"[NavigationService]::{nameof(MovePrevious)} From:[" +
                    $"{_currentViewModel?.GetType().Name ?? string.Empty}] => To:[{node.Key.Name}]");

                var destination = _viewModelFactory(node.Key);

                CurrentViewModel = destination;
                
                OnNavigation(CurrentViewModel);
            }
        }

        internal void OnNavigation(BaseViewModel to)
        {
            // OnNavigatedTo runs before the handlers are told, and a throw from either routes to
            // the error page.
            try
            {
                to.OnNavigatedTo();
                Navigation?.Invoke(to);
            }catch (Exception e)
            {
                NavigateToErrorViewModel(e);
            }
        }

        public void NavigateToErrorViewModel(Exception exception)
        {
            Trace.WriteLine(exception.ToString());
            // The page shows a fixed resource message, and the exception text goes only to the
            // trace output.
            NavigateTo<ErrorViewModel>(e => {
                e.ErrorMessage = Properties.Resources.ErrorDuringInstallation;
            });

            var mainvm = _viewModelFactory(typeof(MainWindowViewModel)) as MainWindowViewModel;
        }

        /// <summary>
        /// Numbers the chain from the current history entry onward, not from the map's start.
        /// History must not be empty, because Stack.Peek throws on an empty stack.
        /// </summary>
        public void BuildIndexes(bool normalized = true)
        {
            int navigationIndex = 0;
            var list = new List<BaseViewModel>();
            var node = _navigationHistory.Peek();
            do
            {
                var viewModel = _viewModelFactory(node.Key);
                list.Add(viewModel);
                viewModel.NavigationState.NavigationIndex = ++navigationIndex;
                node = node.NextNode;

            } while (node != null);

            if (normalized)
            {
                foreach (var viewModel in list)
                {
                    // Integer percent of the last index: four pages give 25, 50, 75 and 100, and
                    // three give 33, 66 and 100.
                    viewModel.NavigationState.NavigationIndex = viewModel.NavigationState.NavigationIndex * 100 / navigationIndex;
                }
            }
            // The page where numbering started hides its Back button.
            list.First().NavigationState.IsBackButtonVisible = false;
        }
    }
}
