/*
 * Holds the page graph for the installer wizard: one NavigationNode per view model type, each
 * linked to at most one next node. Callers first add nodes and fixed links, then register common
 * pages and per-product page lists, and BuildAllPaths splices them into a single chain from
 * RequirementsViewModel to InstallViewModel. Product pages start unavailable and are switched by
 * UpdateNodesActiveStateByProductDefinition, while CanNavigateTo lets a product page be entered
 * only while its product is selected. Nodes are shared by type, so a view model listed in several
 * places is one node with one successor, and the last link set wins.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.UI.Core;
using VideoOS.Installer.Framework.UI.ViewModel;
using VideoOS.Installer.Framework.Utilities;

namespace VideoOS.Installer.Framework.UI.Services
{
    public class NavigationMap
    {
        /// <summary>
        /// Pages inserted right after RequirementsViewModel, in the order given to
        /// AddCommonViewModels.
        /// </summary>
        private List<NavigationNode<Type>> _commonNodes;
        /// <summary>
        /// Each product's pages in order; BuildAllPaths links every list in turn after the common
        /// pages.
        /// </summary>
        private Dictionary<ProductDefinition, List<NavigationNode<Type>>> _productNodes;
        /// <summary>
        /// The single node for each view model type; every link points at nodes from here.
        /// </summary>
        private readonly Dictionary<Type, NavigationNode<Type>> _nodeMap;

        public ReadOnlyCollection<NavigationNode<Type>> CommonNodes => _commonNodes.AsReadOnly();

        public NavigationMap()
        {
            _commonNodes = new List<NavigationNode<Type>>();
            _productNodes = new Dictionary<ProductDefinition, List<NavigationNode<Type>>>();
            _nodeMap = new Dictionary<Type, NavigationNode<Type>>();
        }

        /// <summary>
        /// Returns null for a product that has never been given pages.
        /// </summary>
        public IEnumerable<NavigationNode<Type>> GetNodesByProduct(ProductDefinition product)
        {
            _productNodes.TryGetValue(product, out var nodes);
            return nodes;
        }
        
        /// <summary>
        /// A page that belongs to a product may be entered only while ConfigurationHelper lists
        /// that product as selected, whatever the view model says; other pages defer to the view
        /// model.
        /// </summary>
        public bool CanNavigateTo(NavigationNode<Type> node, BaseViewModel viewModel)
        {
            var nodeProductDefinition = GetProductDefinitionByNode(node);
            if (nodeProductDefinition is not null)
            {
                var configurationHelper = Singleton<ConfigurationHelper>.Instance;

                if (configurationHelper.SelectedProducts.Any(p => p.Equals(nodeProductDefinition)))
                {
                    return true;
                }
                
                return false; 
            }

            return viewModel.CanNavigateTo();
        }

        /// <summary>
        /// Scans every product list for this exact node instance; because nodes are shared by type,
        /// a page listed under two products resolves to the first product found.
        /// </summary>
        public ProductDefinition GetProductDefinitionByNode(NavigationNode<Type> node)
        {
            foreach (var kvp in _productNodes)
            {
                if (kvp.Value.Any(n => n == node))
                {
                    return kvp.Key;
                }
            }

            return null;
        }
        
        /// <summary>
        /// Points every node whose successor is the default page at the custom page instead. The
        /// custom node keeps any successor it already had, which is none if it is new. A default
        /// page with no predecessor, such as WelcomeViewModel in the Install chain, changes no
        /// link.
        /// </summary>
        public void ReplaceNextNode<TDefaultViewModel, TCustomViewModel>() where TDefaultViewModel : BaseViewModel where TCustomViewModel : BaseViewModel
        {
            var defaultNode = GetNode<TDefaultViewModel>();
            var nodesToReplace = _nodeMap.Where(kvp => kvp.Value.NextNode == defaultNode).Select(kvp => kvp.Value).ToList();

            foreach (var node in nodesToReplace)
            {
                // Add to custom view model.
                AddKey<TCustomViewModel>();
                var customNode = GetNode<TCustomViewModel>();

                // Update NextNode, so we have correct path in the graph.
                node.NextNode = customNode;

                // Update navigation path, so we have correct path in the graph.
                AddNavigationPath(node.Key, customNode.Key);
            }
        }

        /// <summary>
        /// Existing keys are kept as they are, so calling this again never resets a node's links or
        /// availability.
        /// </summary>
        public void AddKey(Type key)
        {
            if (!key.IsAssignableFrom(typeof(BaseViewModel)) && !key.IsSubclassOf(typeof(BaseViewModel)))
            {
                throw new ArgumentException($"The provided type [{key.Name}] is not derived from [{typeof(BaseViewModel).Name}]");
            }

            if (!_nodeMap.ContainsKey(key))
            {
                var node = new NavigationNode<Type>(key);
                _nodeMap.Add(key, node);
            }
        }

        public void AddKey<T>() where T : BaseViewModel
        {
            var key = typeof(T);

            if (!_nodeMap.ContainsKey(key))
            {
                var node = new NavigationNode<Type>(key);
                _nodeMap.Add(key, node);
            }
        }

        /// <summary>
        /// Strict form: both nodes must already exist, and a source linked before gets its old
        /// successor replaced.
        /// </summary>
        public void AddNavigationPath(Type sourceKey, Type targetKey)
        {
            if (sourceKey.Equals(targetKey))
            {
                throw new InvalidOperationException("Source path cannot be the same as Target path!");
            }

            if (!_nodeMap.ContainsKey(sourceKey))
            {
                throw new InvalidOperationException("Missing node:[" + sourceKey.Name + "] in graph!");
            }

            if (!_nodeMap.ContainsKey(targetKey))
            {
                throw new InvalidOperationException("Missing node:[" + targetKey.Name + "] in graph!");
            }

            var sourceNode = _nodeMap[sourceKey];
            var targetNode = _nodeMap[targetKey];
            sourceNode.NextNode = targetNode;
        }

        /// <summary>
        /// Lenient form: without createMissingKeys, a pair with a missing node is skipped without
        /// error; the same-type check still throws.
        /// </summary>
        public void AddNavigationPath<TSource, TDestination>(bool createMissingKeys = false) where TSource : BaseViewModel
            where TDestination : BaseViewModel
        {
            var sourceKey = typeof(TSource);
            var targetKey = typeof(TDestination);

            if (createMissingKeys)
            {
                AddKey<TSource>();
                AddKey<TDestination>();
            }

            if (sourceKey.Equals(targetKey))
            {
                throw new InvalidOperationException("Source path cannot be the same as Target path!");
            }

            if (!_nodeMap.ContainsKey(sourceKey) || !_nodeMap.ContainsKey(targetKey))
            {
                return;
            }

            var sourceNode = _nodeMap[sourceKey];
            var targetNode = _nodeMap[targetKey];
            sourceNode.NextNode = targetNode;
        }

        /// <summary>
        /// Each call appends to the common list, so pages from several calls run in call order.
        /// </summary>
        public void AddCommonViewModels(params Type[] paths)
        {
            if (paths == null)
            {
                throw new ArgumentNullException("paths");
            }

            if (paths.HasDuplicates())
            {
                throw new InvalidOperationException("You must not have duplicated paths!");
            }

            foreach (var path in paths)
            {
                AddKey(path);
                _commonNodes.Add(GetNode(path));
            }
        }

        /// <summary>
        /// A null list adds nothing for the product; repeated calls append to its list, and each
        /// page starts unavailable until UpdateNodesActiveStateByProductDefinition marks it.
        /// </summary>
        public void AddProductPaths(ProductDefinition productDefinition, params Type[] viewModelTypes)
        {
            if (viewModelTypes is null)
            {
                return;
            }

            if (viewModelTypes.HasDuplicates())
            {
                throw new InvalidOperationException("You must not have duplicated paths!");
            }

            if (!_productNodes.TryGetValue(productDefinition, out var pathsByProduct))
            {
                pathsByProduct = new List<NavigationNode<Type>>();
                _productNodes[productDefinition] = pathsByProduct;
            }

            foreach (var viewModelType in viewModelTypes)
            {
                AddKey(viewModelType);
                var node = GetNode(viewModelType);
                node.IsAvailableByViewModel = false;
                pathsByProduct.Add(node);
            }
        }

        /// <summary>
        /// Returns null for a type never added.
        /// </summary>
        public NavigationNode<Type> GetNode(Type key)
        {
            _nodeMap.TryGetValue(key, out var node);
            return node;
        }

        public NavigationNode<Type> GetNode<T>()
        {
            var key = typeof(T);
            _nodeMap.TryGetValue(key, out var node);
            return node;
        }

        /// <summary>
        /// Needs RequirementsViewModel and InstallViewModel nodes and a non-empty page list for
        /// every product. Example: common pages C1, C2, then a first product with pages A, B and a
        /// second with D, give Requirements, C1, C2, A, B, D, Install.
        /// </summary>
        public void BuildAllPaths()
        {
            var previousNode = GetNode<RequirementsViewModel>();
            if (CommonNodes.Count > 0)
            {
                var firstCommonNode = CommonNodes.First();
                AddNavigationPath(previousNode.Key, firstCommonNode.Key);
                // Continues from the last common page, which becomes the tail the products attach
                // to.
                previousNode = BuildPathNew(CommonNodes);
            }

            if (_productNodes.Count > 0)
            {
                var firstProductNode = _productNodes.Values.First().First().Key;
                AddNavigationPath(previousNode.Key, firstProductNode);
                // Each product's chain is joined from the previous tail to its first node.
                foreach (var productNodes in _productNodes.Values)
                {
                    var firstProductDefinitionNode = productNodes.First();
                    AddNavigationPath(previousNode.Key, firstProductDefinitionNode.Key);

                    previousNode = BuildPathNew(productNodes);
                }
            }

            // The last page added, or RequirementsViewModel when there are none, leads to the
            // install page.
            previousNode.NextNode = GetNode<InstallViewModel>();
            AddNavigationPath(previousNode.Key, previousNode.NextNode.Key);
        }

        /// <summary>
        /// Joins each list on its own from RequirementsViewModel to InstallViewModel, so
        /// RequirementsViewModel ends up linked to the list processed last.
        /// </summary>
        internal void BuildCustomPaths()
        {
            if (CommonNodes.Count > 0)
            {
                BuildPath(CommonNodes);
            }

            if (_productNodes.Count > 0)
            {
                var productDefinitions = _productNodes.Keys.ToArray();

                foreach (var productDefinition in productDefinitions)
                {
                    BuildPath(_productNodes[productDefinition]);
                }
            }
        }

        private NavigationNode<Type> BuildPath(IList<NavigationNode<Type>> nodes)
        {
            var node = nodes.First();
            AddKey(node.Key);
            AddNavigationPath(typeof(RequirementsViewModel), node.Key);
            for (int i = 0; i < nodes.Count; i++)
            {
                node = nodes[i];
                if (i < nodes.Count - 1)
                {
                    node.NextNode = nodes[i + 1];
                    AddKey(node.Key);
                    AddKey(node.NextNode.Key);
                    AddNavigationPath(node.Key, node.NextNode.Key);
                }
            }

            AddKey(nodes.Last().Key);
            AddNavigationPath(nodes.Last().Key, typeof(InstallViewModel));
            node.NextNode = GetNode<InstallViewModel>();
            return node;
        }

        /// <summary>
        /// Links only within the list and returns its last node; a one-page list gets no links, and
        /// an empty list throws from Last().
        /// </summary>
        private NavigationNode<Type> BuildPathNew(IList<NavigationNode<Type>> nodes)
        {
            for (int i = 0; i < nodes.Count; i++)
            {
                var node = nodes[i];
                if (i < nodes.Count - 1)
                {   
                    node.NextNode = nodes[i + 1];
                    AddKey(node.Key);
                    AddKey(node.NextNode.Key);
                    AddNavigationPath(node.Key, node.NextNode.Key);
                }
            }
            
            return nodes.Last();
        }

        /// <summary>
        /// Sets availability for the product's pages; an unknown product changes nothing, and a
        /// page shared with another product changes for both.
        /// </summary>
        internal void UpdateNodesActiveStateByProductDefinition(ProductDefinition productDefinition, bool isSelected)
        {
            if(_productNodes.TryGetValue(productDefinition, out var navNodes))
            {
                foreach (var navNode in navNodes)
                {
                    navNode.IsAvailableByViewModel = isSelected;
                }
            }
        }
    }
}
