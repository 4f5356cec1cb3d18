/*
 * Reads the active keyboard layout from the Windows taskbar's language indicator through UI
 * Automation and exposes it as an index into the system language list. A public call takes a
 * snapshot of the languages on the caller's thread and queues work on a single worker. On the
 * worker, the search for the indicator element tries these in order: a stored index path from the
 * taskbar root (Windows 11 only), a cached node, the last place it was found, then the whole
 * taskbar, its child windows and its grandchild windows. The matched element's name is compared
 * with layout names to pick the index. All COM elements, trees, paths and scopes are static and
 * touched only on the worker. Other threads can only request a reset through a flag, and the
 * worker acts on it before its next job.
 */
namespace LayoutIndicator.Indicators {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using Common;
    using Forms;
    using Helpers;
    using Properties;
    using Interop.UIAutomationClient;

    public abstract class SystrayWindowsIndicator {

        /// <summary>
        /// Copies each language's LayoutName and Culture into new objects on the calling thread.
        /// Each queued job therefore gets a fixed array that later changes to the system list
        /// cannot alter.
        /// </summary>
        private static SystemLanguage.LanguageInfo[] CaptureLanguages() {
            return SystemLanguage.List()
                .Select(l => new SystemLanguage.LanguageInfo {
                    LayoutName = l.LayoutName,
                    Culture = l.Culture
                })
                .ToArray();
        }
        /// <summary>
        /// Sends every message to MainForm.Log, with the class name as the source tag.
        /// </summary>
        private static readonly Action<string> Log = text => { MainForm.Log(text, nameof(SystrayWindowsIndicator)); };
        /// <summary>
        /// Holds 1000 ElementNode objects that are created up front. Reset clears only the nodes
        /// handed out so far.
        /// </summary>
        private static readonly ElementNodePool NodePool = new ElementNodePool(1000);

        /// <summary>
        /// Holds the automation element of the taskbar window. FirstTaskbarRoot checks that it
        /// still responds before reusing it.
        /// </summary>
        static IUIAutomationElement _firstTaskbarRoot = null;
        /// <summary>
        /// Each worker job replaces this with its own snapshot before searching. Readers copy it to
        /// a local first, so a whole match loop sees one list.
        /// </summary>
        static SystemLanguage.LanguageInfo[] languages = Array.Empty<SystemLanguage.LanguageInfo>();
        /// <summary>
        /// A value of -1 means unknown. It is written on the worker with Volatile.Write and read
        /// from any thread through LayoutIndex.
        /// </summary>
        static int lastLayoutIndex = -1;
        /// <summary>
        /// Set while the warning box and tree export run, so a second call returns at once instead
        /// of opening another box.
        /// </summary>
        static bool _isWarningInProcess = false;
        /// <summary>
        /// Created lazily by the Automation property on the worker and released in Cleanup.
        /// </summary>
        static IUIAutomation automation;
        /// <summary>
        /// Volatile so that threads other than the worker see the latest search outcome through
        /// IsAutomationElementFound.
        /// </summary>
        static volatile bool elementFound = false;
        /// <summary>
        /// A 0/1 flag. ResetCache sets it from any thread, and ApplyPendingReset clears it
        /// atomically on the worker.
        /// </summary>
        private static int resetRequested;
        /// <summary>
        /// The single thread on which every method calling VerifyAccess must run. It is given
        /// Cleanup, which releases the cached elements and the automation object, and a limit of 16
        /// pending requests.
        /// </summary>
        private static readonly LayoutIndicator.Helpers.MtaWorker Worker = new LayoutIndicator.Helpers.MtaWorker("LayoutIndicator UI Automation", Cleanup, maxPendingRequests: 16);

        /// <summary>
        /// Returns the last index published by a read. It is -1 before any read, after a failed
        /// read, and after a cache reset.
        /// </summary>
        public static int LayoutIndex {
            get { return Volatile.Read(ref lastLayoutIndex); }
        }

        public static bool IsAutomationElementFound {
            get { return elementFound; }
        }

        /// <summary>
        /// Holds only the indicator's Element and Name, copied out of the search tree by
        /// GetTrayIndicatorNodeCore.
        /// </summary>
        static SystrayWindowsIndicator.ElementNode _systemIndicatorNode = null;
        /// <summary>
        /// The child-index path of the last match, relative to the root of whichever tree it was
        /// found in. A traversal miss sets it back to null.
        /// </summary>
        static int[] _systemIndicatorPath = null;
        /// <summary>
        /// The path from the taskbar root element through raw-view children. Only
        /// TryGetCachedIndicatorNodeFast uses it, and it stays null while the root's position in
        /// the taskbar is unknown.
        /// </summary>
        static int[] _systemIndicatorFullPath = null;
        /// <summary>
        /// VerifyAccess rejects calls made off the worker. The first successful access creates the
        /// CUIAutomation object, and later accesses reuse it until Cleanup clears it.
        /// </summary>
        static IUIAutomation Automation {
            get {
                Worker.VerifyAccess();
                return automation ??= new CUIAutomationClass();
            }
        }
        /// <summary>
        /// Looks up the top-level window of class Shell_TrayWnd on every access. If no window is
        /// found the handle is zero, and getChildrenList then returns an empty list.
        /// </summary>
        static WindowHandle TaskbarWindow {
            get {
                return new WindowHandle(NativeMethods.FindWindow("Shell_TrayWnd", null));
            }
        }
        /// <summary>
        /// Releases the cached elements before the automation object that produced them. It then
        /// clears the field, so the next Automation access creates a fresh instance.
        /// </summary>
        static void Cleanup() {
            Worker.VerifyAccess();
            ResetCacheCore();
            if (automation != null) {
                Marshal.ReleaseComObject(automation);
            }
            automation = null;
        }

        /// <summary>
        /// Disposing the worker ends the queue. Any further RunAsync or VerifyAccess calls go to a
        /// disposed worker.
        /// </summary>
        public static void Shutdown() {
            Worker.Dispose();
        }

        /// <summary>
        /// Only raises the flag, so it can be called from any thread. The release of COM elements
        /// and the clearing of fields happen in ResetCacheCore, on the worker, when the next read
        /// or export calls ApplyPendingReset.
        /// </summary>
        public static void ResetCache() {
            Interlocked.Exchange(ref resetRequested, value: 1);
        }
        private static void ApplyPendingReset() {
            // Exchange reads and clears the flag in one step, so one request triggers one reset. A
            // request that arrives after this point waits for the next job.
            if (Interlocked.Exchange(ref resetRequested, value: 0) != 0) {
                ResetCacheCore();
            }
        }
        /// <summary>
        /// Gathers every cached element into a set compared by reference, so an element held by
        /// both the root field and a tree is released once. FinalReleaseComObject then drops all
        /// runtime references to each element.
        /// </summary>
        private static void ReleaseCachedElements() {
            Worker.VerifyAccess();
            var elements = new HashSet<IUIAutomationElement>(
                new ComReferenceComparer());
            var visited = new HashSet<ElementNode>();

            static void CollectElements(
                ElementNode node,
                HashSet<IUIAutomationElement> elements,
                HashSet<ElementNode> visited) {

                // visited.Add returns false for a node already seen. This stops repeated walks
                // when the same node object hangs under more than one parent or tree.
                if (node == null || !visited.Add(node)) {
                    return;
                }

                if (node.Element != null) {
                    elements.Add(node.Element);
                }

                if (node.Children != null) {
                    foreach (var child in node.Children) {
                        CollectElements(child, elements, visited);
                    }
                }
            }

            if (_firstTaskbarRoot != null) {
                elements.Add(_firstTaskbarRoot);
            }

            if (_taskbarChildren != null) {
                foreach (var element in _taskbarChildren) {
                    elements.Add(element);
                }
            }

            // _taskbarElementTree normally points at TaskbarElementTreeCache itself. The visited
            // set keeps the second walk from collecting anything twice.
            CollectElements(_systemIndicatorNode, elements, visited);
            CollectElements(_taskbarElementTree, elements, visited);
            CollectElements(TaskbarElementTreeCache, elements, visited);

            // A failed release is logged and skipped, so the remaining elements are still
            // released.
            foreach (var element in elements) {
                try {
                    if (Marshal.IsComObject(element)) {
                        Marshal.FinalReleaseComObject(element);
                    }
                } catch (Exception ex) {
                    Log($"Cannot release cached automation element: {ex.Message}");
                }
            }
        }
        /// <summary>
        /// Releases first, while the fields still point at the elements, then clears every path,
        /// index and scope field. The next search therefore starts with the Root scope and no
        /// stored paths. TaskbarElementTreeCache is readonly, so it is emptied rather than
        /// replaced.
        /// </summary>
        private static void ResetCacheCore() {
            Worker.VerifyAccess();
            ReleaseCachedElements();
            Log("Сбрасываем кэш системного индикатора");
            _firstTaskbarRoot = null;
            _systemIndicatorNode = null;
            _systemIndicatorPath = null;
            _systemIndicatorFullPath = null;
            _systemIndicatorText = "";
            // Publishes -1 so that LayoutIndex never reports an index that came from the released
            // indicator.
            Volatile.Write(ref lastLayoutIndex, -1);
            _taskbarElementTree = null;
            _taskbarChildren = null;
            TaskbarElementTreeCache.Reset();
            _lastIndicatorScope = IndicatorSearchScope.Root;
            _lastTaskbarChildIndex = null;
            _lastTaskbarGrandChildParentIndex = null;
            _lastTaskbarGrandChildIndex = null;
            elementFound = false;
            // Clears the rented pool nodes and rewinds the pool to the start.
            NodePool.Reset();
        }
        /// <summary>
        /// Returns null, after logging the handle in hex, when the element cannot be obtained or
        /// does not answer a property read. Callers skip such windows.
        /// </summary>
        static IUIAutomationElement ElementFromHandle(IntPtr handle) {
            var result = Automation.ElementFromHandle(handle);
            if (IsElementAlive(result)) {
                return result;
            }
            Log($"Не найден AutomationElement по хэндлу: 0x{handle.ToInt64():X}");
            return null;
        }

        static IUIAutomationElement FirstTaskbarRoot {
            get {
                Worker.VerifyAccess();
                // Re-fetches the element when none is cached or the cached one no longer answers
                // CurrentControlType, for example after the taskbar window was recreated under a
                // new handle.
                if (_firstTaskbarRoot == null || !IsElementAlive(_firstTaskbarRoot)) {
                    IUIAutomation automation = Automation;
                    IntPtr taskbarRootHandle = TaskbarWindow.Handle;
                    Log($"Taskbar root handle: 0x{taskbarRootHandle.ToInt64():X}");
                    _firstTaskbarRoot = automation.ElementFromHandle(taskbarRootHandle);

                    if (!IsElementAlive(_firstTaskbarRoot)) {
                        // This exception is caught in ReadLayoutIndexAsync, which requests a reset
                        // and publishes -1. It is also caught in the fast and last-place lookups,
                        // which then return null.
                        throw new Exception($"Не найден AutomationElement первого таскбара по хэндлу: 0x{taskbarRootHandle.ToInt64():X}");
                    }
                }

                Log("_firstTaskbarRoot: " + _firstTaskbarRoot.CurrentAutomationId);
                return _firstTaskbarRoot;
            }
        }

        /// <summary>
        /// Builds one node for each direct child window of the taskbar whose element can be
        /// obtained. Windows without an element are left out, so list positions can differ from
        /// window enumeration positions.
        /// </summary>
        static List<ElementNode> TaskbarChildList() {
            var result = new List<ElementNode>();
            List<WindowHandle> tbChildrenList = TaskbarWindow.getChildrenList();
            Log("taskbarChildList:");
            foreach (WindowHandle tbChild in tbChildrenList) {
                Log($"taskbarChild: {tbChild}; {tbChild.Handle.ToInt64():X}");
                var element = ElementFromHandle(tbChild.Handle);
                if (element != null) {
                    result.Add(new ElementNode {
                        Element = element,
                        Name = element.CurrentName
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the element's current name. If the read throws, the name becomes "", which the
        /// cache check in GetTrayIndicatorNodeCore treats as invalid.
        /// </summary>
        private static ElementNode RefreshNodeName(ElementNode node) {
            Worker.VerifyAccess();
            if (node?.Element == null) {
                return null;
            }

            try {
                node.Name = node.Element.CurrentName;
            } catch {
                node.Name = "";
            }

            return node;
        }
        /// <summary>
        /// Follows the child indices one level at a time from root. For example, [2, 0] gives
        /// root.Children[2].Children[0]. An empty path returns root itself. A null path, a level
        /// with no children, or an out-of-range index returns null.
        /// </summary>
        private static ElementNode GetNodeByPath(ElementNode root, int[] path) {
            if (path == null) {
                return null;
            }

            ElementNode current = root;

            foreach (var index in path) {
                var children = current.Children;
                // Children is null, not empty, when a node has no children.
                if (children == null) {
                    return null;
                }

                if (index < 0 || index >= children.Count) {
                    return null;
                }

                current = children[index];
                if (current == null) {
                    return null;
                }
            }

            return current;
        }
        /// <summary>
        /// Concatenates the parts in order and skips null and empty ones. For example, [3] and [1,
        /// 4] give [3, 1, 4]. If every part is null or empty, the result is an empty array.
        /// </summary>
        private static int[] CombinePath(params int[][] parts) {
            int len = 0;

            foreach (var part in parts) {
                if (part != null && part.Length > 0) {
                    len += part.Length;
                }
            }

            var result = new int[len];
            int pos = 0;

            foreach (var part in parts) {
                if (part != null && part.Length > 0) {
                    Array.Copy(part, 0, result, pos, part.Length);
                    pos += part.Length;
                }
            }

            return result;
        }
        /// <summary>
        /// Returns the position among the raw-view children of parent whose native window handle
        /// equals childHandle. Raw-view positions are the same ones GetChildByIndex and
        /// GetElementByPathFast count. It returns null for a null parent, a zero handle, or no
        /// match.
        /// </summary>
        private static int? FindDirectChildAutomationIndexByHandle(
            IUIAutomationElement parent,
            nint childHandle) {

            if (parent == null || childHandle == IntPtr.Zero) {
                return null;
            }

            var children = AutomationHelpers.ChildrenList(parent);

            for (int index = 0; index < children.Count; index++) {
                // A child whose handle read throws is skipped but still takes up its index, so
                // later positions stay in line with the raw view.
                try {
                    var candidate = children[index];
                    nint candidateHandle = candidate.CurrentNativeWindowHandle;

                    if (candidateHandle == childHandle) {
                        return index;
                    }
                } catch {
                    // Пропускаем элементы, к которым нельзя получить NativeWindowHandle
                }
            }

            return null;
        }

        // Пробуем найти индикатор по пути из кэша, если не нашли — делаем внешние поиски
        private static ElementNode GetTrayIndicatorNodeCore() {
            // On Windows 11 the stored full path is tried first. On a hit, the element is
            // revalidated against the languages and none of the slower searches run.
            Worker.VerifyAccess();
            if (MainForm.IsWindows11OrGreater) {
                Log("TryGetCachedIndicatorNodeFast from GetTrayIndicatorNode");
                var fastNode = TryGetCachedIndicatorNodeFast();

                if (fastNode != null) {
                    _systemIndicatorNode = fastNode;
                    elementFound = true;
                    return _systemIndicatorNode;
                }

            }

            // The cached node is reused only on versions before Windows 11 and only while its
            // element responds and still has a name. RefreshNodeName also updates that name, so
            // the returned node carries the current indicator text.
            bool nodeCacheIsValid =
                !MainForm.IsWindows11OrGreater &&
                _systemIndicatorNode?.Element != null &&
                IsElementAlive(_systemIndicatorNode.Element) &&
                RefreshNodeName(_systemIndicatorNode)?.Name != "";
            if (!nodeCacheIsValid) {

                // Cleared before the search so other threads read not-found while the full search
                // is still running.
                elementFound = false;
                var indicatorNode = FindSystemIndicatorByLayouts();
                // Copies only Element and Name out of the search tree. The tree's other elements
                // stay referenced from the tree fields until the next reset releases them.
                _systemIndicatorNode = indicatorNode == null ? null : new ElementNode {
                    Element = indicatorNode.Element,
                    Name = indicatorNode.Name
                };
                Log("systemIndicatorNode.Name: " + indicatorNode?.Name);
                elementFound = _systemIndicatorNode != null;
                NodePool.Reset();
            } else {
                Log($"Взяли индикатор из кэша _systemIndicator = {_systemIndicatorNode}, Name = {_systemIndicatorNode?.Name}");
            }
            return _systemIndicatorNode;
        }
        private static string _systemIndicatorText = "";
        /// <summary>
        /// Applies any pending reset before searching, then caches the found node's name. If
        /// another reset request arrives during the search, it returns "" so the caller publishes
        /// -1 instead of text from elements about to be released.
        /// </summary>
        private static string GetSystemIndicatorTextCore() {
            Worker.VerifyAccess();
            ApplyPendingReset();

            _systemIndicatorNode = GetTrayIndicatorNodeCore();
            _systemIndicatorText = _systemIndicatorNode?.Name ?? "";

            if (Volatile.Read(ref resetRequested) != 0) {
                return "";
            }

            return _systemIndicatorText;
        }

        /// <summary>
        /// The language snapshot is taken on the caller's thread and installed in the job before
        /// any matching. Empty indicator text gives -1 without matching. Errors inside the job are
        /// logged, turned into a reset request, and returned as -1.
        /// </summary>
        public static Task<int> ReadLayoutIndexAsync() {
            var snapshot = CaptureLanguages();
            return Worker.RunAsync("read-layout", () => {
                languages = snapshot;
                try {
                    var indicatorText = GetSystemIndicatorTextCore();
                    int result = indicatorText.Length == 0 ? -1 : GetLayoutIndexByIndicatorText(indicatorText);
                    Volatile.Write(ref lastLayoutIndex, result);
                    return result;
                } catch (Exception ex) {
                    Log($"Cannot read system indicator: {ex}");
                    // Request a cache reset and do not publish a stale index.
                    Interlocked.Exchange(ref resetRequested, 1);
                    Volatile.Write(ref lastLayoutIndex, -1);
                    return -1;
                }
            });
        }

        /// <summary>
        /// Descends from root one raw-view child index at a time. For example, [1, 0, 3] takes
        /// child 1, then its child 0, then that element's child 3. Each step enumerates siblings
        /// again. A null or empty path returns root, and any missing step returns null.
        /// </summary>
        private static IUIAutomationElement GetElementByPathFast(
            IUIAutomationElement root,
            int[] path) {

            if (root == null || path == null || path.Length == 0) {
                return root;
            }

            var current = root;

            foreach (var index in path) {
                current = AutomationHelpers.GetChildByIndex(current, index);

                if (current == null) {
                    return null;
                }
            }

            return current;
        }
        /// <summary>
        /// Works only when a full path was recorded. The element at that path is accepted only if
        /// its current name contains a whole-token match of some layout name or localized name.
        /// Otherwise it returns null and the caller falls through to the slower searches. Thrown
        /// errors are logged and also give null.
        /// </summary>
        private static ElementNode TryGetCachedIndicatorNodeFast() {
            if (_systemIndicatorFullPath == null) {
                return null;
            }

            try {

                var element = GetElementByPathFast(
                    FirstTaskbarRoot,
                    _systemIndicatorFullPath);

                if (element == null || !IsElementAlive(element)) {
                    return null;
                }

                var node = new ElementNode {
                    Element = element,
                    Name = element.CurrentName
                };

                // A language with an empty layout name is skipped here, so neither its layout name
                // nor its localized name is tried.
                foreach (var lang in languages) {
                    var layoutName = lang.LayoutName;

                    if (string.IsNullOrEmpty(layoutName))
                        continue;

                    if (!string.IsNullOrEmpty(node.Name) &&
                        ContainsWholeTokenUnicode(node.Name, layoutName)) {

                        Log($"Быстро нашли индикатор по path: [{string.Join(", ", _systemIndicatorFullPath)}]");
                        return node;
                    }

                    // The localized name is looked up only after the layout name failed to match
                    // for this language.
                    var localizedName = GetLocalizedLanguageName(lang.Culture);

                    if (!string.IsNullOrEmpty(node.Name) &&
                        localizedName != null &&
                        localizedName.Length > 0 &&
                        ContainsWholeTokenUnicode(node.Name, localizedName)) {

                        Log($"Быстро нашли индикатор по path: [{string.Join(", ", _systemIndicatorFullPath)}]");
                        return node;
                    }
                }
            } catch (Exception ex) {
                Log($"Ошибка в быстром поиске индикатора по path: {ex.Message}; {ex.StackTrace}");
            }

            return null;
        }
        /// <summary>
        /// Goes at most maxDepth levels below element, so with the default of 5 a node at depth 5
        /// is returned without children. Children in another process than their parent, and children
        /// whose properties throw, are not walked: each stays as "<inaccessible>" with no Element, so
        /// positions among a node's children stay raw-view positions for the fast path.
        /// </summary>
        private static ElementNode BuildElementTree(IUIAutomationElement element, int depth = 0, int maxDepth = 5) {
            // Each call reads every child's name and process id across process boundaries. With
            // the default depth, one call can touch many elements.
            Worker.VerifyAccess();
            var node = new ElementNode();
            // If the name read fails, the node keeps no Element, but the element's children are
            // still walked below it.
            try {
                node.Name = element.CurrentName;
                node.Element = element;
            } catch {
                node.Name = "<inaccessible>";
            }
            if (depth >= maxDepth) { return node; }
            try {
                var children = AutomationHelpers.ChildrenList(element);
                foreach (var child in children) {
                    try {
                        if (child.CurrentProcessId != element.CurrentProcessId) {
                            node.AddChild(new ElementNode { Name = "<inaccessible>" });
                            continue;
                        }
                        node.AddChild(BuildElementTree(child, depth + 1, maxDepth));
                    } catch {
                        node.AddChild(new ElementNode { Name = "<inaccessible>" });
                    }
                }
            } catch {
            }
            return node;
        }
        /// <summary>
        /// A cache of localized names per culture, kept for the life of the process. Null results
        /// are stored as well, so a culture whose property lookup yields null is not looked up
        /// again.
        /// </summary>
        static Dictionary<CultureInfo, string> _localizedLanguageNames = new Dictionary<CultureInfo, string>();
        /// <summary>
        /// Reads a non-public field of CultureInfo through reflection and then a non-public
        /// property of the object held in that field. It returns null when the field is missing or
        /// empty. Those two early returns are not cached, so the reflection repeats on each call.
        /// </summary>
        static string GetLocalizedLanguageName(CultureInfo culture) {
            if (_localizedLanguageNames.TryGetValue(culture, out var value)) {
                return value;
            }
            // Находим приватное поле m_cultureData
            FieldInfo cultureDataField = typeof(CultureInfo).GetField(
                name: "m_cultureData",
                bindingAttr: BindingFlags.Instance | BindingFlags.NonPublic);
            if (cultureDataField == null)
                return null;
            // Получаем значение поля
            var cultureData = cultureDataField.GetValue(culture);
            if (cultureData == null)
                return null;
            var result = cultureData.GetType()
                .GetProperty(
                    name: "SLOCALIZEDLANGUAGE",
                    bindingAttr: BindingFlags.Instance | BindingFlags.NonPublic)?
                .GetValue(cultureData) as string;
            _localizedLanguageNames[culture] = result;
            return result;
        }
        /// <summary>
        /// Builds and appends a subtree, up to five levels deep, for each raw-view child of
        /// root.Element. A node without an Element is returned unchanged. Children are appended to
        /// any already present.
        /// </summary>
        private static ElementNode LoadElementChildren(ElementNode root) {
            if (root.Element == null) {
                return root;
            }
            var children = AutomationHelpers.ChildrenList(root.Element);
            if (children.Count < 0) {
                return root;
            }
            foreach (var child in children) {
                root.AddChild(BuildElementTree(child));
            }
            return root;
        }
        /// <summary>
        /// Raw-view children of the taskbar root from the last TaskbarElementRoot build. They are
        /// kept so that ReleaseCachedElements can release them.
        /// </summary>
        static List<IUIAutomationElement> _taskbarChildren = null;
        static ElementNode _taskbarElementTree = null;
        /// <summary>
        /// A single node object that is reused. Each TaskbarElementRoot access clears and refills
        /// it, so every earlier reference to it sees the new contents.
        /// </summary>
        static readonly ElementNode TaskbarElementTreeCache = new ElementNode {
            Name = "taskbar subtree"
        };

        /// <summary>
        /// Rebuilds the subtree of every raw-view child of the taskbar root on each access; it does
        /// not reuse the previous build. Child i of the returned node is raw-view child i of the
        /// taskbar root, so paths found in it are already full paths. With no children, it returns
        /// a detached placeholder node with no element or children.
        /// </summary>
        static ElementNode TaskbarElementRoot {
            get {
                _taskbarChildren = AutomationHelpers.ChildrenList(FirstTaskbarRoot);
                TaskbarElementTreeCache.Reset();
                var taskbarChildren = _taskbarChildren;
                Log($"FindSystemIndicator. taskbarChildren.count: {taskbarChildren?.Count}");
                if (taskbarChildren?.Count > 0) {
                    foreach (var tbc in taskbarChildren) {
                        TaskbarElementTreeCache.AddChild(BuildElementTree(tbc));
                    }
                    _taskbarElementTree = TaskbarElementTreeCache;
                    return _taskbarElementTree;
                }
                return new ElementNode {
                    Element = null,
                    Name = "Пустой элемент"
                };
            }
        }
        /// <summary>
        /// Positions outside the text count as non-word characters, so the start and end of the
        /// text act as boundaries. Word characters are letters, digits and '_'.
        /// </summary>
        private static bool IsWordCharAt(string text, int index) {
            if (index < 0 || index >= text.Length) {
                return false;
            }

            char c = text[index];
            return char.IsLetterOrDigit(c) || c == '_';
        }
        /// <summary>
        /// Searches case-insensitively with ordinal rules and accepts an occurrence only if the
        /// characters on both sides are non-word characters. For example, "US" matches in "US
        /// keyboard", since index 0 is a boundary and the following space is a non-word character.
        /// In "USA" the 'A' after it rejects the match and the search moves on.
        /// </summary>
        static bool ContainsWholeTokenUnicode(string text, string token) {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(token)) {
                return false;
            }

            int searchIndex = 0;

            while (true) {
                int index = text.IndexOf(
                    token,
                    searchIndex,
                    StringComparison.OrdinalIgnoreCase);

                if (index < 0) {
                    return false;
                }

                bool leftBoundary =
                    index == 0 ||
                    !IsWordCharAt(text, index - 1);

                int rightIndex = index + token.Length;

                bool rightBoundary =
                    rightIndex >= text.Length ||
                    !IsWordCharAt(text, rightIndex);

                if (leftBoundary && rightBoundary) {
                    Log($"Нашли совпадение: «{token}» в «{text}»");
                    return true;
                }

                // Resumes after the whole rejected occurrence, so a later occurrence that overlaps
                // it is not tested.
                searchIndex = index + token.Length;
            }
        }
        /// <summary>
        /// Tries the stored relative path first. A hit there is returned and leaves the path as it
        /// is. Otherwise a depth-first search runs and its path is stored, or null if it found
        /// nothing.
        /// </summary>
        private static ElementNode SystemIndicatorFromTree(ElementNode root) {
            var inputLanguages = languages;

            // A node matches when its name contains, as a whole token, the layout name or
            // localized name of any language. An empty layout name throws, which ends the whole
            // search up to the caller's catch.
            bool Match(ElementNode node) {
                foreach (var lang in inputLanguages) {
                    if (string.IsNullOrEmpty(lang.LayoutName)) {
                        throw new Exception("lang.LayoutName пустой");
                    }

                    var name = node.Name;

                    if (name != null &&
                        ContainsWholeTokenUnicode(name, lang.LayoutName)) {
                        return true;
                    }

                    var localizedName = GetLocalizedLanguageName(lang.Culture);

                    if (name != null &&
                        localizedName != null &&
                        localizedName.Length > 0 &&
                        ContainsWholeTokenUnicode(name, localizedName)) {
                        return true;
                    }
                }

                return false;
            }

            // The stored path is relative to whatever root the last match came from. Against a
            // different root it can point at an unrelated node, and the full traversal then takes
            // over.
            if (_systemIndicatorPath != null) {
                var cached = GetNodeByPath(root, _systemIndicatorPath);

                if (cached != null && Match(cached)) {
                    Log("У нас есть путь: " + (_systemIndicatorPath == null
                        ? ""
                        : string.Join("->", _systemIndicatorPath)) + ", и мы нашли по нему индикатор");
                    return cached;
                }
            }

            var result = TraverseTreeWithPath(root, Match);
            _systemIndicatorPath = result.path;

            return result.node;
        }
        /// <summary>
        /// Also records the indicator's path from the taskbar root by putting root's own position
        /// in front of the path found inside root (see CombinePath). With an empty prefix the
        /// relative path is stored as is; with a null prefix root's position is unknown, so no full
        /// path is kept. On a miss the previous full path is left untouched.
        /// </summary>
        private static ElementNode SystemIndicatorFromTree(
            ElementNode root,
            int[] rootPathPrefix) {

            var node = SystemIndicatorFromTree(root);

            if (node == null || _systemIndicatorPath == null) {
                return node;
            }

            _systemIndicatorFullPath = rootPathPrefix == null
                ? null
                : rootPathPrefix.Length == 0
                ? _systemIndicatorPath.ToArray()
                : CombinePath(rootPathPrefix, _systemIndicatorPath);

            return node;
        }

        /// <summary>
        /// Uses the same matching rule as Match in SystemIndicatorFromTree, but through
        /// TraverseTree. It records no path.
        /// </summary>
        private static ElementNode SystemIndicatorFromTreeOld(ElementNode root) {
            SystemLanguage.LanguageInfo[] inputLanguages = languages;
            return TraverseTree(root, (node) => {
                foreach (var lang in inputLanguages) {
                    if (string.IsNullOrEmpty(lang.LayoutName)) {
                        throw new Exception("lang.LayoutName пустой");
                    }

                    var name = node.Name;

                    if (name != null &&
                        ContainsWholeTokenUnicode(name, lang.LayoutName)) {
                        return true;
                    }

                    string localizedName = GetLocalizedLanguageName(lang.Culture);

                    if (name != null &&
                        localizedName != null &&
                        localizedName.Length > 0 &&
                        ContainsWholeTokenUnicode(name, localizedName)) {
                        return true;
                    }
                }
                return false;
            });
        }
        /// <summary>
        /// Runs the same three stages as FindSystemIndicatorByLayouts: taskbar subtree, reversed
        /// child windows, then grandchild windows. It records neither the scope nor the full paths.
        /// </summary>
        private static ElementNode FindSystemIndicatorByLayoutsOld() {
            Log("Ищем AutomationElement системного индикатора виндовс");
            string systemIndicatorText = "";
            ElementNode systemIndicator = SystemIndicatorFromTree(TaskbarElementRoot);
            if (systemIndicator == null) {
                Log("По верхнему элементу таскбара индикатор не найден, ищем по потомкам");
                var tbc = TaskbarChildList();
                tbc.Reverse();
                foreach (var root in tbc) {
                    var loadedRoot = LoadElementChildren(root);
                    if (loadedRoot != null) {
                        Log($"Загрузили дерево: {loadedRoot.Children?.Count}");
                        systemIndicator = SystemIndicatorFromTree(loadedRoot);
                        if (systemIndicator != null) {
                            Log($"Нашли индикатор по потомку таскбара: {systemIndicator}");
                            break;
                        }
                    }
                }
                if (systemIndicator == null) {
                    Log("По потомкам первого уровня тоже ничего не нашли, спускаемся на второй");
                    var taskbarChildren = TaskbarWindow.getChildrenList();
                    bool isFound = false;
                    foreach (WindowHandle taskbarChild in taskbarChildren) {
                        foreach (WindowHandle grandChildWindow in taskbarChild.getChildrenList()) {
                            var element = ElementFromHandle(grandChildWindow.Handle);
                            if (element != null) {
                                var root = LoadElementChildren(new ElementNode {
                                    Element = element,
                                    Name = element.CurrentName
                                });
                                Log($"Построили дерево для потомка таскбара второго уровня: {element}; {element.CurrentName}");
                                systemIndicator = SystemIndicatorFromTree(root);
                                if (systemIndicator != null) {
                                    Log($"Нашли индикатор по потомку таскбара второго уровня: {systemIndicator}; {systemIndicator.Name}");
                                    isFound = true;
                                    break;
                                }
                            }
                        }
                        if (isFound) {
                            break;
                        }
                    }
                }
            }

            systemIndicatorText = systemIndicator?.Name ?? "";
            Log("systemIndicatorText: " + systemIndicatorText);
            return systemIndicator;
        }

        /// <summary>
        /// Records which stage of FindSystemIndicatorByLayouts last found the indicator, so
        /// TryFindInLastKnownPlace can repeat only that stage.
        /// </summary>
        private enum IndicatorSearchScope {
            Root = 0,
            TaskbarChild = 1,
            TaskbarGrandChild = 2
        }

        private static IndicatorSearchScope _lastIndicatorScope = IndicatorSearchScope.Root;
        /// <summary>
        /// An index into the reversed TaskbarChildList, not into the window enumeration order.
        /// </summary>
        private static int? _lastTaskbarChildIndex = null;
        /// <summary>
        /// Positions in the unreversed window enumeration lists: first the taskbar child window,
        /// then its child window.
        /// </summary>
        private static int? _lastTaskbarGrandChildParentIndex = null;
        private static int? _lastTaskbarGrandChildIndex = null;

        /// <summary>
        /// Tries the last successful place first, then the whole taskbar subtree, then each
        /// first-level child window's subtree in reverse order, then each second-level window's
        /// subtree. The first stage to match records its scope and indices. It returns null when
        /// every stage misses.
        /// </summary>
        private static ElementNode FindSystemIndicatorByLayouts() {
            Log("Ищем AutomationElement системного индикатора виндовс");

            ElementNode systemIndicator = TryFindInLastKnownPlace();
            if (systemIndicator != null) {
                Log("Нашли индикатор в последнем успешном месте");
                return systemIndicator;
            }

            // An empty prefix fits here because the subtree root's children are the taskbar root's
            // own raw-view children.
            systemIndicator = SystemIndicatorFromTree(
                TaskbarElementRoot,
                Array.Empty<int>());

            if (systemIndicator != null) {
                _lastIndicatorScope = IndicatorSearchScope.Root;
                Log("Нашли индикатор по верхнему элементу таскбара");
                return systemIndicator;
            }

            Log("По верхнему элементу таскбара индикатор не найден, ищем по потомкам");

            var tbc = TaskbarChildList();
            // Searched from the last enumerated window to the first. The stored index i refers to
            // this reversed order.
            tbc.Reverse();

            for (int i = 0; i < tbc.Count; i++) {
                var root = LoadElementChildren(tbc[i]);
                if (root == null) {
                    continue;
                }

                Log($"Загрузили дерево потомка таскбара: {root.Children?.Count}");
                // The window's position among the taskbar root's raw-view children becomes the
                // path prefix. If it is not found, the prefix is null and no full path is stored,
                // so the fast path stays unavailable.
                nint childHandle = tbc[i].Element?.CurrentNativeWindowHandle ?? IntPtr.Zero;
                int? rootChildIndex =
                    FindDirectChildAutomationIndexByHandle(FirstTaskbarRoot, childHandle);

                systemIndicator = SystemIndicatorFromTree(
                    root,
                    rootChildIndex != null ? new[] { rootChildIndex.Value } : null);
                if (systemIndicator != null) {
                    _lastIndicatorScope = IndicatorSearchScope.TaskbarChild;
                    _lastTaskbarChildIndex = i;
                    _lastTaskbarGrandChildParentIndex = null;
                    _lastTaskbarGrandChildIndex = null;

                    Log($"Нашли индикатор по потомку таскбара: {systemIndicator}");
                    return systemIndicator;
                }
            }

            Log("По потомкам первого уровня тоже ничего не нашли, спускаемся на второй");

            // These are window-handle children, not automation children, and they are enumerated
            // in their natural order.
            var taskbarChildren = TaskbarWindow.getChildrenList();

            for (int parentIndex = 0; parentIndex < taskbarChildren.Count; parentIndex++) {
                var secondChildren = taskbarChildren[parentIndex].getChildrenList();

                for (int childIndex = 0; childIndex < secondChildren.Count; childIndex++) {
                    var element = ElementFromHandle(secondChildren[childIndex].Handle);
                    if (element == null) {
                        continue;
                    }

                    var root = LoadElementChildren(new ElementNode {
                        Element = element,
                        Name = element.CurrentName
                    });

                    Log($"Построили дерево для потомка таскбара второго уровня: {element}; {element.CurrentName}");

                    int[] rootPrefix = null;

                    // The two-level prefix is set only when both the child window and the
                    // grandchild window are located among raw-view children. Otherwise it stays
                    // null.
                    var topLevelIndex =
                        FindDirectChildAutomationIndexByHandle(
                            FirstTaskbarRoot,
                            taskbarChildren[parentIndex].Handle);

                    if (topLevelIndex != null) {
                        var parentElement =
                            AutomationHelpers.GetChildByIndex(FirstTaskbarRoot, topLevelIndex.Value);

                        var secondLevelIndex =
                            parentElement == null
                                ? null
                                : FindDirectChildAutomationIndexByHandle(
                                    parentElement,
                                    secondChildren[childIndex].Handle);

                        if (secondLevelIndex != null) {
                            rootPrefix = new[] { topLevelIndex.Value, secondLevelIndex.Value };
                        }
                    }

                    systemIndicator = SystemIndicatorFromTree(root, rootPrefix);
                    if (systemIndicator != null) {
                        _lastIndicatorScope = IndicatorSearchScope.TaskbarGrandChild;
                        _lastTaskbarChildIndex = null;
                        _lastTaskbarGrandChildParentIndex = parentIndex;
                        _lastTaskbarGrandChildIndex = childIndex;

                        Log($"Нашли индикатор по потомку таскбара второго уровня: {systemIndicator}; {systemIndicator.Name}");
                        return systemIndicator;
                    }
                }
            }

            Log("Системный индикатор не найден ни в одной области поиска");
            return null;
        }
        /// <summary>
        /// Repeats only the stage recorded in _lastIndicatorScope, using the stored indices and the
        /// same prefix rules. A stale index outside the current lists, a missing element, or any
        /// thrown error gives null, and the caller then runs the full search.
        /// </summary>
        private static ElementNode TryFindInLastKnownPlace() {
            try {
                if (_lastIndicatorScope == IndicatorSearchScope.Root) {
                    Log("Пробуем искать индикатор в последнем месте: Root");
                    return SystemIndicatorFromTree(
                        TaskbarElementRoot,
                        Array.Empty<int>());
                }

                if (_lastIndicatorScope == IndicatorSearchScope.TaskbarChild
                    && _lastTaskbarChildIndex != null) {

                    Log($"Пробуем искать индикатор в последнем месте: TaskbarChild #{_lastTaskbarChildIndex.Value}");

                    var taskbarChildren = TaskbarChildList();
                    // Reversed so that the stored index refers to the same order
                    // FindSystemIndicatorByLayouts used.
                    taskbarChildren.Reverse();

                    if (_lastTaskbarChildIndex.Value >= 0
                        && _lastTaskbarChildIndex.Value < taskbarChildren.Count) {

                        var root = LoadElementChildren(
                            taskbarChildren[_lastTaskbarChildIndex.Value]);

                        nint childHandle =
                            taskbarChildren[_lastTaskbarChildIndex.Value].Element?.CurrentNativeWindowHandle
                            ?? IntPtr.Zero;

                        int? rootChildIndex =
                            FindDirectChildAutomationIndexByHandle(
                                FirstTaskbarRoot,
                                childHandle);

                        return SystemIndicatorFromTree(
                            root,
                            rootChildIndex != null ? new[] { rootChildIndex.Value } : null);
                    }
                }

                if (_lastIndicatorScope == IndicatorSearchScope.TaskbarGrandChild
                    && _lastTaskbarGrandChildParentIndex != null
                    && _lastTaskbarGrandChildIndex != null) {

                    Log($"Пробуем искать индикатор в последнем месте: TaskbarGrandChild parent=#{_lastTaskbarGrandChildParentIndex.Value}, child={_lastTaskbarGrandChildIndex.Value}");

                    var taskbarChildren = TaskbarWindow.getChildrenList();
                    int parentIndex = _lastTaskbarGrandChildParentIndex.Value;
                    int childIndex = _lastTaskbarGrandChildIndex.Value;

                    if (parentIndex >= 0 && parentIndex < taskbarChildren.Count) {
                        var secondChildren = taskbarChildren[parentIndex].getChildrenList();

                        if (childIndex >= 0 && childIndex < secondChildren.Count) {
                            var element = ElementFromHandle(secondChildren[childIndex].Handle);
                            if (element == null) {
                                return null;
                            }

                            var root = LoadElementChildren(new ElementNode {
                                Element = element,
                                Name = element.CurrentName
                            });

                            int[] rootPrefix = null;

                            var topLevelIndex =
                                FindDirectChildAutomationIndexByHandle(
                                    FirstTaskbarRoot,
                                    taskbarChildren[parentIndex].Handle);

                            if (topLevelIndex != null) {
                                var parentElement =
                                    AutomationHelpers.GetChildByIndex(
                                        FirstTaskbarRoot,
                                        topLevelIndex.Value);

                                var secondLevelIndex =
                                    parentElement == null
                                        ? null
                                        : FindDirectChildAutomationIndexByHandle(
                                            parentElement,
                                            secondChildren[childIndex].Handle);

                                if (secondLevelIndex != null) {
                                    rootPrefix = new[] { topLevelIndex.Value, secondLevelIndex.Value };
                                }
                            }

                            return SystemIndicatorFromTree(root, rootPrefix);
                        }
                    }
                }
            } catch (Exception ex) {
                Log($"Ошибка в TryFindInLastKnownPlace: {ex.Message}; {ex.StackTrace}");
            }

            return null;
        }

        /// <summary>
        /// MessageBox.Show blocks until the user closes it, and the tree export starts only after
        /// that. Export errors are logged, and the flag is cleared in finally so a later failure
        /// can warn again.
        /// </summary>
        static async Task ShowWarningAndSaveTreeAsync() {
            if (_isWarningInProcess) {
                return;
            }

            _isWarningInProcess = true;

            try {
                MessageBox.Show(
                    MainForm.StringsResourceManager.GetString("systrayNotFound"),
                    MainForm.StringsResourceManager.GetString("messageBoxWarningTitle"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                await TreeToFileAsync();
            } catch (Exception ex) {
                Log($"Cannot export UI Automation tree: {ex}");
            } finally {
                _isWarningInProcess = false;
            }
        }
        /// <summary>
        /// An iterative pre-order depth-first search. Children are pushed last-first, so the first
        /// child is popped first. For example, root, A, A's children, then B. The visited set skips
        /// a node reached a second time.
        /// </summary>
        private static ElementNode TraverseTree(
            ElementNode root,
            Func<ElementNode, bool> condition) {

            var stack = new Stack<ElementNode>();
            var visited = new HashSet<ElementNode>();

            stack.Push(root);

            while (stack.Count > 0) {
                var current = stack.Pop();

                if (current == null) {
                    continue;
                }

                if (!visited.Add(current)) {
                    continue;
                }

                if (condition(current)) {
                    return current;
                }

                var children = current.Children;
                if (children != null) {
                    for (int i = children.Count - 1; i >= 0; i--) {
                        var child = children[i];
                        if (child != null) {
                            stack.Push(child);
                        }
                    }
                }
            }

            return null;
        }
        /// <summary>
        /// Same order as TraverseTree, but each pushed child carries a copy of its parent's path
        /// plus its own index. For example, root's child 1's child 0 yields [1, 0], and a matching
        /// root yields an empty array. Placeholder children take indices too, so the paths equal
        /// raw-view positions. A miss returns (null, null).
        /// </summary>
        private static (ElementNode node, int[] path) TraverseTreeWithPath(
            ElementNode root,
            Func<ElementNode, bool> condition) {

            var stack = new Stack<(ElementNode node, List<int> path)>();
            var visited = new HashSet<ElementNode>();

            stack.Push((root, new List<int>()));

            while (stack.Count > 0) {
                var item = stack.Pop();
                var current = item.node;
                var path = item.path;

                if (current == null) {
                    continue;
                }

                if (!visited.Add(current)) {
                    continue;
                }

                if (condition(current)) {
                    return (current, path.ToArray());
                }

                var children = current.Children;
                if (children != null) {
                    for (int i = children.Count - 1; i >= 0; i--) {
                        var child = children[i];
                        if (child != null) {
                            var newPath = new List<int>(path);
                            newPath.Add(i);

                            stack.Push((child, newPath));
                        }
                    }
                }
            }

            return (null, null);
        }

        /// <summary>
        /// Compares wrappers by identity and hashes with the runtime identity hash, so building the
        /// set never calls into the COM objects.
        /// </summary>
        sealed class ComReferenceComparer : IEqualityComparer<IUIAutomationElement> {
            public bool Equals(
                IUIAutomationElement left,
                IUIAutomationElement right) {

                return ReferenceEquals(left, right);
            }

            public int GetHashCode(IUIAutomationElement element) {
                return RuntimeHelpers.GetHashCode(element);
            }
        }

        /// <summary>
        /// A serializable mirror of one automation element. Children is null when empty, which lets
        /// WhenWritingNull omit it from the JSON.
        /// </summary>
        class ElementNode {
            public string Name { get; set; }
            public string ClassName { get; set; }
            public string ControlType { get; set; }
            public Dictionary<string, string> Properties { get; set; }
            /// <summary>
            /// The COM element is excluded from JSON output, so serialization uses only the copied
            /// strings.
            /// </summary>
            [JsonIgnore]
            public IUIAutomationElement Element { get; set; }

            private List<ElementNode> _children = new List<ElementNode>();

            public List<ElementNode> Children => _children.Count > 0 ? _children : null;
            public void AddChild(ElementNode child) => _children.Add(child);
            /// <summary>
            /// Clears all data except Element, so a reset node can still hold its element
            /// reference.
            /// </summary>
            public void Reset() {
                Name = null;
                ClassName = null;
                ControlType = null;
                if (Properties != null && Properties.Count > 0) {
                    Properties.Clear();
                }
                _children.Clear();
            }
        }

        /// <summary>
        /// A fixed array of nodes created up front. Rent hands them out in order and throws once
        /// capacity is reached. Reset clears only the nodes rented so far and rewinds to the start.
        /// </summary>
        class ElementNodePool {
            private readonly ElementNode[] _pool;
            private int _index;

            public ElementNodePool(int capacity) {
                if (capacity <= 0) {
                    throw new ArgumentOutOfRangeException(nameof(capacity));
                }

                _pool = new ElementNode[capacity];

                for (int i = 0; i < capacity; i++) {
                    _pool[i] = new ElementNode();
                }
            }

            public ElementNode Rent() {
                if (_index >= _pool.Length) {
                    throw new InvalidOperationException("Пул ElementNode заполнен. Увеличьте размер пула.");
                }

                return _pool[_index++];
            }

            public void Reset() {
                for (int i = 0; i < _index; i++) {
                    _pool[i].Reset();
                }

                _index = 0;
            }

            public int Capacity => _pool.Length;
            public int Count => _index;
        }

        /// <summary>
        /// A wrapper around a native window handle used for window-level enumeration, separate from
        /// the automation tree.
        /// </summary>
        sealed class WindowHandle {
            internal readonly IntPtr Handle;

            internal WindowHandle(IntPtr handle) {
                Handle = handle;
            }

            /// <summary>
            /// Each FindWindowEx call returns the next direct child after the one passed in, until
            /// zero is returned. A zero handle of its own gives an empty list.
            /// </summary>
            internal List<WindowHandle> getChildrenList() {
                var handles = new List<WindowHandle>();

                if (Handle == IntPtr.Zero) {
                    return handles;
                }

                IntPtr child = NativeMethods.FindWindowEx(
                    Handle,
                    IntPtr.Zero,
                    null,
                    null);

                while (child != IntPtr.Zero) {
                    handles.Add(new WindowHandle(child));

                    child = NativeMethods.FindWindowEx(
                        Handle,
                        child,
                        null,
                        null);
                }

                return handles;
            }

            public override string ToString() {
                return $"0x{Handle.ToInt64():X}";
            }
        }

        /// <summary>
        /// Both helpers use the raw view walker, so every child element counts, and positions agree
        /// with the raw-view indices used throughout.
        /// </summary>
        static class AutomationHelpers {
            /// <summary>
            /// If the walk throws partway through, the error is logged and the children gathered so
            /// far are returned. Each call obtains a walker and releases it in finally.
            /// </summary>
            public static List<IUIAutomationElement> ChildrenList(IUIAutomationElement element) {
                IUIAutomationTreeWalker walker = Automation.RawViewWalker;
                List<IUIAutomationElement> children = new List<IUIAutomationElement>();
                try {
                    var child = walker.GetFirstChildElement(element);
                    while (child != null) {
                        children.Add(child);
                        Log($"ChildrenList. Добавили потомка: «{child.CurrentName}»");
                        child = walker.GetNextSiblingElement(child);
                    }
                } catch (Exception e) {
                    Log("Ошибка доступа к элементу: " + e.Message + "; " + (e.InnerException?.Message) + "; " + e.StackTrace);
                } finally {
                    Marshal.ReleaseComObject(walker);
                }
                return children;
            }

            /// <summary>
            /// Steps through siblings while counting. For example, targetIndex 2 returns the third
            /// child. A negative index, an index past the end, or any error returns null.
            /// </summary>
            public static IUIAutomationElement GetChildByIndex(
                IUIAutomationElement element,
                int targetIndex) {

                var walker = Automation.RawViewWalker;

                try {
                    var child = walker.GetFirstChildElement(element);
                    int index = 0;

                    while (child != null) {
                        if (index == targetIndex) {
                            return child;
                        }

                        child = walker.GetNextSiblingElement(child);
                        index++;
                    }

                    return null;
                } catch {
                    return null;
                } finally {
                    Marshal.ReleaseComObject(walker);
                }
            }
        }
        /// <summary>
        /// Treats an element as alive when reading its control type succeeds. Null and any
        /// exception give false.
        /// </summary>
        private static bool IsElementAlive(IUIAutomationElement element) {
            Worker.VerifyAccess();
            if (element == null) {
                return false;
            }
            try {
                _ = element.CurrentControlType;
                return true;
            } catch (COMException) {
                return false;
            } catch {
                return false;
            }
        }
        /// <summary>
        /// Uses case-sensitive ordinal Contains without token boundaries, unlike the tree matching.
        /// The longest contained layout name wins, and ties keep the earlier language. For example,
        /// with layouts "US" and "US-International" and indicator text containing
        /// "US-International", the result is index 1. Localized names decide only when no layout
        /// name is contained.
        /// </summary>
        private static int GetLayoutIndexByIndicatorText(string indicatorText) {
            SystemLanguage.LanguageInfo[] inputLanguages = languages;
            (int maxLength, int bestIndex) = (0, -1);
            (int maxLength, int bestIndex) localizedNameResult = (0, -1);

            for (int i = 0; i < inputLanguages.Length; i++) {
                SystemLanguage.LanguageInfo lang = inputLanguages[i];

                // Проверка englishNameResult
                if (lang.LayoutName != null &&
                    indicatorText.Contains(lang.LayoutName) &&
                    lang.LayoutName.Length > maxLength) {
                    maxLength = lang.LayoutName.Length;
                    bestIndex = i;
                }

                // Проверка localizedNameResult
                if (indicatorText.Contains(GetLocalizedLanguageName(lang.Culture) ?? string.Empty)) {
                    var localizedName = GetLocalizedLanguageName(lang.Culture);
                    if (localizedName?.Length > localizedNameResult.maxLength) {
                        localizedNameResult.maxLength = localizedName.Length;
                        localizedNameResult.bestIndex = i;
                    }
                }
            }

            // Выбираем наилучший результат
            return bestIndex != -1 ? bestIndex : localizedNameResult.bestIndex;
        }
        /// <summary>
        /// Makes up to three reads and stops at the first non-negative index. If the app has
        /// stopped or shouldApply returns false, it returns false and changes nothing. On failure
        /// it turns off reading by tray indicator and saves through an open settings form if there
        /// is one. It then shows the warning and exports the tree.
        /// </summary>
        public static async Task<bool> CheckWithWarningAsync(Func<bool> shouldApply = null) {
            bool checkResult = false;
            try {
                for (int attempt = 0; attempt < 3 && !checkResult; attempt++) {
                    checkResult = await ReadLayoutIndexAsync() >= 0;
                }
            } catch (Exception ex) {
                Log($"Cannot read system indicator: {ex}");
            }
            if (!MainForm.isAppRun || (shouldApply != null && !shouldApply())) {
                return false;
            }
            if (!checkResult) {
                Settings.Default.isByTrayIndicator = false;
                var settingsForm = Application.OpenForms.OfType<LayoutIndicator.App_Code.Forms.SettingsForm>().FirstOrDefault();
                if (settingsForm != null) {
                    settingsForm.SaveAndRefresh(true);
                }
                else {
                    Settings.Default.Save();
                }
                await ShowWarningAndSaveTreeAsync();
            }
            return checkResult;
        }
        /// <summary>
        /// The file name is resolved against the current directory on the caller's thread. The job
        /// applies any pending reset before building the tree and returns the written path.
        /// </summary>
        public static Task<string> TreeToFileAsync() {
            var snapshot = CaptureLanguages();
            var filePath = Path.Combine(
                Environment.CurrentDirectory,
                "taskbar_tree.json");

            return Worker.RunAsync("export-tree", () => {
                languages = snapshot;
                ApplyPendingReset();
                return TreeToFileCore(filePath);
            });
        }

        /// <summary>
        /// Builds one JSON document. It holds the rebuilt taskbar subtree, then the subtrees of the
        /// first-level child windows, then those of the second-level windows, then a node listing
        /// each keyboard layout. Null properties, including empty Children, are left out. Relaxed
        /// escaping keeps non-ASCII names as they are.
        /// </summary>
        private static string TreeToFileCore(string filePath) {
            Worker.VerifyAccess();
            Log("TreeToFile");
            var options = new JsonSerializerOptions {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            };

            var inputLanguagesNode = new ElementNode {
                Name = "Keyboard Layouts"
            };

            SystemLanguage.LanguageInfo[] inputLanguages = languages;

            var taskbarRootNode = TaskbarElementRoot;

            var taskbarChildren = TaskbarChildList();
            taskbarChildren.Reverse();

            uint index = 0;

            foreach (var tbc in taskbarChildren) {
                ++index;

                var root = LoadElementChildren(tbc);

                // When the taskbar had children, taskbarRootNode is TaskbarElementTreeCache. The
                // appended nodes therefore stay in the cache until the next rebuild or reset.
                // Original child positions are unchanged because the new nodes come after them.
                taskbarRootNode.AddChild(root);
            }

            index = 0;

            var childWindows = TaskbarWindow.getChildrenList();

            foreach (WindowHandle childWindow in childWindows) {
                var grandChildWindows = childWindow.getChildrenList();

                foreach (WindowHandle grandChildWindow in grandChildWindows) {
                    // If no element is obtained, the node gets no children, and its name ends with
                    // the index and an empty suffix.
                    var element = ElementFromHandle(grandChildWindow.Handle);

                    var root = LoadElementChildren(new ElementNode {
                        Element = element,
                        Name = $"потомок таскбара второго уровня. #{index} {element?.CurrentName}"
                    });

                    taskbarRootNode.AddChild(root);

                    index++;
                }
            }

            foreach (var lang in inputLanguages) {
                var ci = lang.Culture;

                var node = new ElementNode {
                    Name = "[" + ci.Name + "] " + ci.EnglishName,
                    Properties = new Dictionary<string, string> {
                        ["LayoutName"] = lang.LayoutName,
                        ["LocalizedName"] = GetLocalizedLanguageName(ci) ?? "(null)",
                        ["CultureName"] = ci.Name,
                        ["EnglishName"] = ci.EnglishName,
                        ["DisplayName"] = ci.DisplayName,
                        ["LCID"] = ci.LCID.ToString("X4")
                    }
                };

                inputLanguagesNode.AddChild(node);
            }

            taskbarRootNode.AddChild(inputLanguagesNode);

            var json = JsonSerializer.Serialize(taskbarRootNode, options);
            File.WriteAllText(filePath, json, Encoding.UTF8);

            Log($"Файл дерева элементов таксбара и раскладок сохранён. {json.Length}");
            return filePath;
        }

        /// <summary>
        /// A 0/1 gate that lets only one background search run at a time.
        /// </summary>
        static int findInProgress;
        /// <summary>
        /// A fire-and-forget call. CompareExchange makes concurrent calls return at once while a
        /// search is running. Exceptions are logged, so none escape the async void method. The gate
        /// is cleared in finally after the read completes.
        /// </summary>
        public static async void Find() {
            if (Interlocked.CompareExchange(ref findInProgress, 1, 0) != 0) {
                return;
            }

            try {
                await ReadLayoutIndexAsync().ConfigureAwait(false);
            } catch (Exception ex) {
                Log($"Background indicator search failed: {ex}");
            } finally {
                Interlocked.Exchange(ref findInProgress, 0);
            }
        }
    }
}
