/*
 * Wraps an NXOpen ComponentAssembly behind IComponentAssembly and caches what it reads from the NX
 * API: key, name, journal identifier, root component, owning part and diagnostic strings. Repeated
 * reads therefore do not go back to NX. Each getter takes alwaysRetrieveCurrentValue to force a
 * re-read, and CacheAllValues forces all of them at once. The owning part is read only once, in
 * the constructor, so the name, journal identifier and owning part are all derived from that
 * stored reference. AddComponent and RemoveComponent edit the NX assembly through the underlying
 * NXOpen objects, and every wrapper gets a sequential id that appears in its log lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using TELDEVIA.PDM.DataStore;

using NXOpen;

namespace TELDEVIA.PDM.NXCoreConnector.CadInfoCache
{
    public class OriginalComponentAssembly : IComponentAssembly, IOrigCompAssy
    {
        /// <summary>
        /// Shared by all instances so that concurrent constructors never hand out the same wrapper
        /// id.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Pre-incremented under the lock, so the first wrapper gets id 1, the second id 2, and so
        /// on.
        /// </summary>
        private static int _currentWrapperId = 0;

        private readonly NXOpen.Assemblies.ComponentAssembly _componentAssembly;
        /// <summary>
        /// Assigned only in the constructor; it stays null if reading OwningPart threw, and then
        /// name and journal identifier fall back to placeholder strings.
        /// </summary>
        private readonly NXOpen.BasePart _basePart;
        private readonly int _wrapperId;

        /// <summary>
        /// For these string caches, null means "not read yet", which triggers an API read on the
        /// next call.
        /// </summary>
        private string _cachedInternalKey;
        private string _cachedName;
        private string _cachedInternalInfoStringWithoutLinks;
        private string _cachedInternalInfoStringWithLinks;
        private string _cachedJournalIdentifier;
        private IComponent _cachedRootComponent;  // can be null because NXOpen.Assemblies.ComponentAssembly.RootComponent can also be null.
        /// <summary>
        /// A separate flag is needed because null is a legitimate cached result for the root
        /// component, so null cannot also mean "not retrieved".
        /// </summary>
        private bool _rootComponentRetrieved;
        private IBasePart _cachedOwningPart;  // can be null because NXOpen.Assemblies.ComponentAssembly.RootComponent can also be null.
        /// <summary>
        /// Same purpose as _rootComponentRetrieved, but for the owning part.
        /// </summary>
        private bool _owningPartRetrieved;

        static private int GetNewWrapperId()
        {
            // The increment and the read happen inside one lock, so each caller gets a distinct
            // value.
            lock (_lock) { return ++_currentWrapperId; }
        }

        /// <summary>
        /// An exception from OwningPart is logged and swallowed, so construction still succeeds,
        /// with a null base part.
        /// </summary>
        public OriginalComponentAssembly(NXOpen.Assemblies.ComponentAssembly compAssy)
        {
            _componentAssembly = compAssy;
            try
            {
                _basePart = _componentAssembly.OwningPart;  // interestingly, this can throw as exception (not sure if that is also the case for ComponentAssembly.RootComponent)
            }
            catch (Exception ex)
            {
                Message.Log("OriginalComponentAssembly.OriginalComponentAssembly -> caught exception:'" + ex.Message + "'");
                Message.Log(ex.StackTrace);
            }

            // The key and name are cached eagerly here, so the first GetInternalKey or GetName
            // call without forcing makes no API call.
            _cachedInternalKey = _componentAssembly.ToString();
            _cachedName = _basePart?.Leaf ?? "<Leaf:null>";
            _wrapperId = GetNewWrapperId();

            Message.LogIfNotInStartupThread("id:'" + _cachedInternalKey + "'/'" + _wrapperId.ToString() + "' ('" + _cachedName + "'), thread:'" + System.Threading.Thread.CurrentThread.ManagedThreadId + "' -> constructor");
        }

        /// <summary>
        /// Labels appended after the linked entries in the verbose text built by
        /// InternalInfoToString.
        /// </summary>
        private readonly string _rootComponentStr = "<root-component>";
        private readonly string _owningPartStr = "<owning-part>";
        private readonly string _rootCompChildComponentStr = "<child-of-root-component>";

        public string GetInternalKey(bool alwaysRetrieveCurrentValue = false)
        {
            if (_cachedInternalKey == null || alwaysRetrieveCurrentValue)
            {
                string haveValue = "not null";
                if (_cachedInternalKey == null)
                    haveValue = "null";
                string alwaysRetrieve = "false";
                if (alwaysRetrieveCurrentValue == true)
                    alwaysRetrieve = "true";
                // The log is written before the refresh, so it shows the old cached key next to
                // the current API values.
                Message.LogIfNotInStartupThread("id:'" + _cachedInternalKey + "'/'" + _wrapperId.ToString() + "', parameters:'" + haveValue + "'/'" + alwaysRetrieve + "', thread:'" + System.Threading.Thread.CurrentThread.ManagedThreadId + "' -> API ('" + _componentAssembly.ToString() + "'/'" + _basePart?.Leaf);

                _cachedInternalKey = _componentAssembly.ToString();
            }
            return _cachedInternalKey;
        }
        public string GetName(bool alwaysRetrieveCurrentValue = false)
        {
            if (_cachedName == null || alwaysRetrieveCurrentValue)
            {
                Message.LogIfNotInStartupThread("id:'" + _cachedInternalKey + "'/'" + _wrapperId.ToString() + "', thread:'" + System.Threading.Thread.CurrentThread.ManagedThreadId + "' -> API ('" + _componentAssembly.ToString() + "'/'" + _basePart?.Leaf);

                _cachedName = _basePart?.Leaf ?? "<Leaf:null>";
            }
            return _cachedName;
        }

        /// <summary>
        /// Both arguments are ignored; the name is just re-read from the stored base part's Leaf,
        /// so no other name can be set this way.
        /// </summary>
        public void UpdateCachedName(string name, bool updateCorrespondingLinkToPDM = false)
        {
            GetName(true);
        }

        public string InternalInfoToString(bool includeDirectLinks = false, bool alwaysRetrieveCurrentValue = false)
        {
            // The text is built only when verbose tracing is on; otherwise a single space is
            // returned and both caches are left untouched.
            if (Settings.Instance.TraceLevel.TraceVerbose == true)
            {
                bool reCache = false;
                // Text with links and text without links are cached separately, so each variant is
                // built the first time it is asked for.
                if ((includeDirectLinks == true && _cachedInternalInfoStringWithLinks == null)
                    || (includeDirectLinks == false && _cachedInternalInfoStringWithoutLinks == null))
                    reCache = true;

                if (reCache || alwaysRetrieveCurrentValue)
                {
                    StringBuilder sb = new StringBuilder();

                    // With links the layout is: newline, root component info plus label, newline,
                    // owning part info plus label, newline, tab, then the key. An example is
                    // "\n[null] <root-component>\n[x] <owning-part>\n\t[key|journal]".
                    if (includeDirectLinks == true)
                    {
                        // add root component 
                        sb.Append(System.Environment.NewLine);
                        // The nested object is asked for its text without links, so it prints only
                        // its own info and not its neighbours in turn.
                        sb.Append((RootComponent(alwaysRetrieveCurrentValue) != null) ? RootComponent(alwaysRetrieveCurrentValue).InternalInfoToString(false, alwaysRetrieveCurrentValue) : "[null]");
                        sb.Append(" " + _rootComponentStr);

                        // add owning part 
                        sb.Append(System.Environment.NewLine);
                        sb.Append((OwningPart(alwaysRetrieveCurrentValue) != null) ? OwningPart(alwaysRetrieveCurrentValue).InternalInfoToString(false, alwaysRetrieveCurrentValue) : "[null]");
                        sb.Append(" " + _owningPartStr);

                        sb.Append(System.Environment.NewLine);
                        sb.Append("\t");
                    }

                    // add key
                    sb.Append("[" + GetInternalKey(alwaysRetrieveCurrentValue) + "|" + JournalIdentifier(alwaysRetrieveCurrentValue) + "]");


                    // add direct children
                    Dictionary<string, IComponent> directChildren = new Dictionary<string, IComponent>();
                    // When there is no root component, the dictionary stays empty and no child
                    // lines are added.
                    if (RootComponent(alwaysRetrieveCurrentValue) != null)
                        directChildren = RootComponent(alwaysRetrieveCurrentValue).GetChildComponents(false);
                    if (includeDirectLinks == true && directChildren.Count > 0)
                    {
                        foreach (IComponent child in directChildren.Values)
                        {
                            sb.Append(System.Environment.NewLine + "\t\t" + _rootCompChildComponentStr + " ");
                            sb.Append((child != null) ? child.InternalInfoToString(false, alwaysRetrieveCurrentValue) : "[null]");
                        }
                    }

                    // The result is stored in the cache that matches the flag; a forced call
                    // overwrites the earlier text.
                    if (includeDirectLinks == true)
                        _cachedInternalInfoStringWithLinks = sb.ToString();
                    else
                        _cachedInternalInfoStringWithoutLinks = sb.ToString();
                }

                if (includeDirectLinks == true)
                    return _cachedInternalInfoStringWithLinks;
                else
                    return _cachedInternalInfoStringWithoutLinks;
            }
            else
                return " ";
        }

        /// <summary>
        /// Under verbose tracing, the InternalInfoToString calls already refresh the root
        /// component, owning part and journal identifier; the explicit calls below refresh them
        /// when tracing is off.
        /// </summary>
        public void CacheAllValues()
        {
            GetInternalKey(true);
            GetName(true);
            InternalInfoToString(false, true);
            InternalInfoToString(true, true);
            JournalIdentifier(true);
            RootComponent(true);
            OwningPart(true);
        }

        public bool IsValid()
        {
            try
            {
                // Validity means "the cached name is a key in the session's base-part dictionary";
                // the cached name is used, so no NX call is made for the name itself.
                if (CachedNxData.GetBasePartItfsInSessionDict().ContainsKey(GetName(false)))
                    return true;
                else
                    return false;  // in theory, the base part can still be valid. but in practice, it will no longer be used or maybe even removed
            }
            catch (Exception ex)
            {
                Message.Log("caught exception: " + ex.Message);
                // Any exception, including one from the dictionary lookup, counts as invalid.
                return false;  // safety if COM object no longer exists
            }
        }

        public string JournalIdentifier(bool alwaysRetrieveCurrentValue = false)
        {
            if (_cachedJournalIdentifier == null || alwaysRetrieveCurrentValue)
            {
                Message.LogIfNotInStartupThread("id:'" + _cachedInternalKey + "'/'" + _wrapperId.ToString() + "', thread:'" + System.Threading.Thread.CurrentThread.ManagedThreadId + "' -> API ('" + _componentAssembly.ToString() + "'/'" + _basePart?.Leaf);
                // If the constructor could not read a base part, the placeholder is cached and
                // returned on every call.
                _cachedJournalIdentifier = _basePart?.JournalIdentifier ?? "<JournalIdentifier:null>";
            }
            return _cachedJournalIdentifier;
        }

        public IComponent RootComponent(bool alwaysRetrieveCurrentValue = false)
        {
            if (_rootComponentRetrieved == false || alwaysRetrieveCurrentValue)
            {
                NXOpen.Assemblies.Component rootComp;
                try
                {
                    Message.LogIfNotInStartupThread("id:'" + _cachedInternalKey + "'/'" + _wrapperId.ToString() + "', thread:'" + System.Threading.Thread.CurrentThread.ManagedThreadId + "' -> API ('" + _componentAssembly.ToString() + "'/'" + _basePart?.Leaf);
                    rootComp = _componentAssembly.RootComponent;
                }
                catch (Exception ex)
                {
                    Message.Log("ex.Message:" + ex.Message);
                    // A failed read is treated the same as a null root component.
                    rootComp = null;  // have not seen this happening yet, and not sure what exactly can go wrong here
                }
                // A null result or an exception still sets the retrieved flag, so later unforced
                // calls return null without retrying.
                _cachedRootComponent = (rootComp == null) ? null : rootComp.ToIComponent(false);
                _rootComponentRetrieved = true;
            }
            return _cachedRootComponent;
        }

        public IBasePart OwningPart(bool alwaysRetrieveCurrentValue = false)
        {
            if (_owningPartRetrieved == false || alwaysRetrieveCurrentValue)
            {
                Message.LogIfNotInStartupThread("id:'" + _cachedInternalKey + "'/'" + _wrapperId.ToString() + "', thread:'" + System.Threading.Thread.CurrentThread.ManagedThreadId + "' -> API ('" + _componentAssembly.ToString() + "'/'" + _basePart?.Leaf);

                // Forcing only re-wraps the base part captured in the constructor; OwningPart is
                // not read from NX again.
                _cachedOwningPart = (_basePart == null) ? null : _basePart.ToIBasePart(false);
                _owningPartRetrieved = true;
            }
            return _cachedOwningPart;
        }

        public void AddComponent(IBasePart nodeToAddAsNewInstance, IPdmInstance pdmInstanceToAdd)
        {
            Message.Log("OriginalComponentAssembly.AddComponent -> PDM instance: " + nodeToAddAsNewInstance.InternalInfoToString() + " / " + pdmInstanceToAdd.GetName());
            Message.Log(pdmInstanceToAdd.GetTrafoMatrix().ToString());

            // The new instance node must implement IOrigBasePart; otherwise the cast yields null
            // and this call throws.
            BasePart partToAdd = (nodeToAddAsNewInstance as IOrigBasePart).GetOriginalBasePart();
            // The component is inserted with a default-constructed position and orientation; the
            // real placement is applied afterwards from the PDM instance's transform.
            NXOpen.Point3d position = new NXOpen.Point3d();
            NXOpen.Matrix3x3 orientation = new NXOpen.Matrix3x3();

            NXOpen.Assemblies.Component addedComponent = NXUtilities.AddComponent(_componentAssembly, partToAdd, position, orientation);

            Message.Log("OriginalComponentAssembly.AddComponent -> addedComponent:'" + addedComponent.ToString() + "'");

            // The new NX component is wrapped so the PDM transform matrix can be set through the
            // wrapper's own SetTrafoMatrix.
            OriginalComponent origAddedComponent = new OriginalComponent(addedComponent);
            origAddedComponent.SetTrafoMatrix(pdmInstanceToAdd.GetTrafoMatrix());

            ICadInstanceNode addedNewInstanceNode = new OriginalCadInstanceNode(origAddedComponent);

            Message.Log("OriginalComponentAssembly.AddComponent -> new CAD instance: " + addedNewInstanceNode.InternalInfoToString() + " / " + addedNewInstanceNode.GetName());
            Message.Log(addedNewInstanceNode.GetTrafoMatrix().ToString());

            // The name is forced fresh from the new CAD node and written back, so the PDM instance
            // carries the name NX gave the added component.
            pdmInstanceToAdd.SetName(addedNewInstanceNode.GetName(true));
        }

        public void RemoveComponent(IComponent childInstanceNodeToRemove)
        {
            Message.Log("OriginalComponentAssembly.RemoveComponent -> " + childInstanceNodeToRemove.InternalInfoToString());

            // The argument must implement IOrigComponent to reach the NX component; otherwise the
            // cast gives null before the NX removal is called.
            NXOpen.Assemblies.Component compRemoveChild = (childInstanceNodeToRemove as IOrigComponent).GetOriginalComponent();
            _componentAssembly.RemoveComponent(compRemoveChild);
        }

        public int Tag()
        {
            // The NX tag is returned as a plain int.
            return (int)_componentAssembly.Tag;
        }

        public NXOpen.Assemblies.ComponentAssembly GetOriginalComponentAssembly()
        {
            return _componentAssembly;
        }

        public override string ToString()
        {
            return _componentAssembly.ToString();
        }
    }
}
