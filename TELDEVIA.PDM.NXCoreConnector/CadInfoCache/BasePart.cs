/*
 * Wraps one NX BasePart and stores each value read from it, so later callers get the stored value
 * instead of making another NX API call. Most getters fill an empty cache on first use from any
 * thread. Passing alwaysRetrieveCurrentValue forces a re-read only when the caller is the startup
 * thread recorded in Settings; on other threads the flag is ignored and the stored value is
 * returned. CacheAllValues, LoadFully and LoadThisPartFully refresh the whole cache at once, while
 * UpdateCachedName refreshes only the name-related values. MockupBasePart answers the same
 * interface from a PDM object's attributes for tests, without calling NX.
 */
using NXOpen;
using System;
using System.Collections.Generic;
using TELDEVIA.PDM.DataStore;

namespace TELDEVIA.PDM.NXCoreConnector.CadInfoCache
{
    /// <summary>
    /// This class is the Original BasePart NX API Wrapper class that wraps the NX API BasePart <see cref="NXOpen.BasePart"/> and caches the values it returns.
    /// </summary>
    public class OriginalBasePart : IBasePart, IOrigBasePart
    {
        /// <summary>
        /// The wrapped NX object; every cache miss reads from it, and GetOriginalBasePart and
        /// ToString hand it out or delegate to it.
        /// </summary>
        private readonly BasePart _basePart;
        /// <summary>
        /// Seeded in the constructor from BasePart.ToString(), so it is non-null from the start and
        /// is only re-read on a forced refresh from the startup thread; the trace lines in this
        /// class use this seeded value as the id.
        /// </summary>
        private string _cachedInternalKey;
        private string _cachedName;
        private string _cachedInternalInfoStringWithoutLinks;
        private string _cachedInternalInfoStringWithLinks;
        private string _cachedJournalIdentifier;
        private string _cachedLeaf;
        /// <summary>
        /// Tag.Null marks a tag not yet read, in the role that null plays for the string caches.
        /// </summary>
        private NXOpen.Tag _cachedTag = NXOpen.Tag.Null;
        private string _cachedFullPath;
        /// <summary>
        /// Boolean results are stored as their ToString() text ("True"/"False") so that null can
        /// mean not yet read; the getters turn them back into bool with bool.Parse.
        /// </summary>
        private string _cachedIsFullyLoaded;
        private string _cachedIsModified;
        private string _cachedHas3D;
        private string _cachedHasDrawing;
        /// <summary>
        /// Holds "-1", "0" or "1" as produced by BasePartHasDrawingStr; _cachedHasDrawing is
        /// derived from it.
        /// </summary>
        private string _cachedHasDrawingStr;
        private string _cachedIsFamilyTemplate;
        private IComponentAssembly _cachedComponentAssembly;
        private IComponent _cachedComponent = null;
        /// <summary>
        /// Keyed by parent leaf name; once assigned, even to an empty dictionary after a failure,
        /// it counts as cached.
        /// </summary>
        private Dictionary<string, IBasePart> _cachedInterpartParents = null;
        private string[] _cachedFamilyMembers = null;
        /// <summary>
        /// An empty string, not null, marks a part that is not a family template, so that answer is
        /// cached too.
        /// </summary>
        private string _cachedFamilyTemplate = null;
        private string _cachedBelongsToPartFamily = null;
        /// <summary>
        /// Static, so the lock and the counter are shared by every wrapper in the process; they
        /// only number wrappers for trace output.
        /// </summary>
        private static readonly object _lock = new object();
        private static int _currentWrapperId = 0;

        /// <summary>
        /// Increments under the lock so two wrappers built on different threads never get the same
        /// id; the first id handed out is 1.
        /// </summary>
        private static int GetNewWrapperId()
        {
            lock (_lock)
            {
                _currentWrapperId++;
                return _currentWrapperId;
            }
        }

        /// <summary>
        /// Tells apart several wrappers of the same NX part in the trace lines, since they share
        /// the same internal key.
        /// </summary>
        private readonly int _wrapperId;

        /// <summary>
        /// Constructs this NX API Wrapper class from a NX API <see cref="NXOpen.BasePart"/>.
        /// </summary>
        /// <param name="basePart">The NX API <see cref="NXOpen.BasePart"/> to wrap.</param>
        public OriginalBasePart(BasePart basePart)
        {
            // Reading the key and the leaf here means a null basePart fails at this line with a
            // NullReferenceException before any field is set.
            _cachedInternalKey = basePart.ToString();
            _cachedName = basePart.Leaf;

            _wrapperId = GetNewWrapperId();

            // Uses the seeded key and name plus the new id and thread id, so a wrapper's creation
            // can be matched to its later trace lines.
            Message.LogIfNotInStartupThread("id:'" + _cachedInternalKey + "'/'" + _wrapperId + "' ('" + _cachedName + "'), thread:'" + System.Threading.Thread.CurrentThread.ManagedThreadId + "' -> constructor");

            _basePart = basePart;
        }

        /// <summary>
        /// Gets the internal data storage lookup key for this CAD object, which is the tag from the tagged object.
        /// </summary>
        /// <param name="alwaysRetrieveCurrentValue"></param>
        /// <returns>A string that uniquely identifies the CAD object within this CAD client session.</returns>
        public string GetInternalKey(bool alwaysRetrieveCurrentValue = false)
        {
            // By operator precedence the test is null cache OR (forced refresh AND startup
            // thread), so a missing value is read on any thread, but a forced refresh from another
            // thread is ignored and the stored key is returned.
            if (_cachedInternalKey == null || alwaysRetrieveCurrentValue && System.Threading.Thread.CurrentThread.ManagedThreadId == Settings.Instance.StartupThreadId)
            {
                // These two strings only feed the trace line below, recording why the API is being
                // called.
                string cachedValueNullString = "not null";
                if (_cachedInternalKey == null)
                {
                    cachedValueNullString = "null";
                }

                string alwaysRetrieveCurrentValueString = "false";
                if (alwaysRetrieveCurrentValue)
                {
                    alwaysRetrieveCurrentValueString = "true";
                }

                Message.LogIfNotInStartupThread("id:'" + _cachedInternalKey + "'/'" + _wrapperId + "', parameters:'" + cachedValueNullString + "'/'" + alwaysRetrieveCurrentValueString + "', thread:'" + System.Threading.Thread.CurrentThread.ManagedThreadId + "' -> API ('" + _basePart.ToString() + "'/'" + _basePart.Leaf + "')");

                _cachedInternalKey = _basePart.ToString();
            }

            return _cachedInternalKey;
        }

        /// <summary>
        /// Gets the name (leaf) from this CAD object.
        /// </summary>
        /// <param name="alwaysRetrieveCurrentValue"></param>
        /// <returns>A string with the CAD object's name.</returns>
        public string GetName(bool alwaysRetrieveCurrentValue = false)
        {
            // The name is seeded in the constructor, so without a forced refresh on the startup
            // thread this returns the leaf as it was when the wrapper was built, even after a
            // rename.
            if (_cachedName == null || alwaysRetrieveCurrentValue && System.Threading.Thread.CurrentThread.ManagedThreadId == Settings.Instance.StartupThreadId)
            {
                Message.LogIfNotInStartupThread("id:'" + _cachedInternalKey + "'/'" + _wrapperId + "', thread:'" + System.Threading.Thread.CurrentThread.ManagedThreadId + "' -> API ('" + _basePart.ToString() + "'/'" + _basePart.Leaf + "')");

                _cachedName = _basePart.Leaf;
            }

            return _cachedName;
        }

        /// <summary>
        /// Re-reads the name-related values from NX after a rename: this wrapper's name, the
        /// component assembly's name, its root component's name and the journal identifier. The
        /// re-reads only take effect on the startup thread, and the assembly comes from the cache
        /// or is retrieved only if the part is fully loaded.
        /// </summary>
        public void UpdateCachedName(string name, bool updateCorrespondingLinkToPDM = false)
        {
            GetName(true);
            // The null-conditional skips the assembly when ComponentAssembly returns null, which
            // happens while the part is not fully loaded and nothing was cached before.
            ComponentAssembly(false, true)?.GetName(true);

            if (ComponentAssembly(false, true)?.RootComponent(false) != null)
            {
                ComponentAssembly(false, true).RootComponent(false).GetName(true);
            }

            JournalIdentifier(true);
        }

        /// <summary>
        /// Retrieves an info string describing this part.
        /// </summary>
        /// <param name="includeDirectLinks">If true then a tab is added at the front.  This is the default (false).</param>
        /// <param name="alwaysRetrieveCurrentValue"></param>
        /// <returns>(string) A value storage string.</returns>
        public string InternalInfoToString(bool includeDirectLinks = false, bool alwaysRetrieveCurrentValue = false)
        {
            // With verbose tracing off this returns a single space at once and caches nothing, so
            // the string is only built when it will be logged.
            if (!Settings.Instance.TraceLevel.TraceVerbose)
            {
                return " ";
            }

            // The single | operators join the two cache-miss tests and the flag, and that whole
            // group is ANDed with the startup-thread and fully-loaded checks. Unlike the other
            // getters, even a missing string is therefore only built on the startup thread for a
            // fully loaded part; otherwise the stored string, which may still be null, is
            // returned.
            if ((((includeDirectLinks && _cachedInternalInfoStringWithLinks == null) | (!includeDirectLinks && _cachedInternalInfoStringWithoutLinks == null))
                | alwaysRetrieveCurrentValue) && System.Threading.Thread.CurrentThread.ManagedThreadId == Settings.Instance.StartupThreadId && IsFullyLoaded())
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                if (includeDirectLinks)
                {
                    sb.Append("\t");
                }

                string componentAssemblyKey = "null";
                string componentAssemblyRootComponentKey = "null";
                string componentAssemblyRootComponentSubFileIdString = "-";

                IComponentAssembly componentAssembly = null;
                // A failure while reading the assembly is logged, and the string is still built
                // with the assembly and root fields left as "null".
                try
                {
                    componentAssembly = this.ComponentAssembly(alwaysRetrieveCurrentValue);
                }
                catch (Exception ex)
                {
                    Message.Log("OriginalBasePart.InternalInfoToString -> caught exception:'" + ex.Message + "'");
                    Message.Log(ex.StackTrace);
                }

                if (componentAssembly != null)
                {
                    componentAssemblyKey = componentAssembly.ToString();

                    IComponent componentAssemblyRootComponent = componentAssembly.RootComponent(alwaysRetrieveCurrentValue);
                    if (componentAssemblyRootComponent != null)
                    {
                        componentAssemblyRootComponentKey = componentAssemblyRootComponent.ToString();

                        // The sub-file ids of the root's direct children are joined with commas;
                        // with no children the field stays "-".
                        var componentAssemblyComponentValues = componentAssemblyRootComponent.GetChildComponents(alwaysRetrieveCurrentValue).Values;
                        if (componentAssemblyComponentValues.Count > 0)
                        {
                            System.Text.StringBuilder compSubFileIdStringBuilder = new System.Text.StringBuilder();
                            int x = 0;

                            foreach (IComponent component in componentAssemblyComponentValues)
                            {
                                compSubFileIdStringBuilder.Append(component.GetSubFileIdString(alwaysRetrieveCurrentValue));

                                // The counter puts a comma after every id but the last: three
                                // children a, b and c give "a,b,c".
                                x++;
                                if (x < componentAssemblyComponentValues.Count)
                                {
                                    compSubFileIdStringBuilder.Append(",");
                                }
                            }

                            componentAssemblyRootComponentSubFileIdString = compSubFileIdStringBuilder.ToString();
                        }
                    }
                }

                // Any load state not listed below leaves "?" in the string.
                string partLoadState = "?";
                switch (_basePart.PartLoadState)
                {
                    case PartLoadState.NotLoaded: partLoadState = "NotLoaded"; break;
                    case PartLoadState.MinimallyLoaded: partLoadState = "MinimallyLoaded"; break;
                    case PartLoadState.PartiallyLoaded: partLoadState = "PartiallyLoaded"; break;
                    case PartLoadState.FullyLoaded: partLoadState = "FullyLoaded"; break;
                }

                // Produces for example "[key|leaf|FullyLoaded|asmKey|rootKey|id1,id2]", with a
                // leading tab when includeDirectLinks is true; each variant is kept in its own
                // cache field.
                sb.Append("[" + this.GetInternalKey(alwaysRetrieveCurrentValue) + "|" + this.Leaf(alwaysRetrieveCurrentValue) + "|" + partLoadState + "|" + componentAssemblyKey + "|" + componentAssemblyRootComponentKey + "|" + componentAssemblyRootComponentSubFileIdString + "]");

                if (includeDirectLinks)
                {
                    _cachedInternalInfoStringWithLinks = sb.ToString();
                }
                else
                {
                    _cachedInternalInfoStringWithoutLinks = sb.ToString();
                }
            }

            if (includeDirectLinks)
            {
                return _cachedInternalInfoStringWithLinks;
            }

            return _cachedInternalInfoStringWithoutLinks;
        }

        /// <summary>
        /// This method updates all the cached values.
        /// </summary>
        public void CacheAllValues()
        {
            // Forces a re-read of every cached value, though on any thread but the startup thread
            // most calls just return the stored values. Order matters here: InternalInfoToString
            // runs before IsFullyLoaded(true), so its fully-loaded check uses the load state
            // cached before this call. HasDrawing(true) already refreshes HasDrawingStr, and
            // GetFamilyTemplate(true) already refreshes IsFamilyTemplate, so those two are read
            // twice.
            GetInternalKey(true);
            GetName(true);
            InternalInfoToString(false, true);
            InternalInfoToString(true, true);
            JournalIdentifier(true);
            Leaf(true);
            FullPath(true);
            IsFullyLoaded(true);
            IsModified(true);
            Has3D(true);
            HasDrawing(true);
            HasDrawingStr(true);
            ComponentAssembly(true, true);
            Tag(true);
            GetFamilyTemplate(true);
            GetFamilyPartMembers(true);
            BelongsToPartFamily(true);
            IsFamilyTemplate(true);
        }

        /// <summary>
        /// This method tests to see if this object wrapper's part is still registered in the session's base part dictionary.
        /// </summary>
        /// <returns>(bool) If true, then this object is still assigned.</returns>
        public bool IsValid()
        {
            // Validity is judged by whether the wrapper's name, usually the one cached at
            // construction, is a key of the session's base-part dictionary; NX itself is not
            // asked, and any exception from the lookup counts as invalid.
            try
            {
                if (CachedNxData.GetBasePartItfsInSessionDict().ContainsKey(this.GetName()))
                {
                    return true;
                }

                return false;
            }
            catch (System.Exception exc)
            {
                Message.Log("caught exception: " + exc.Message);
                return false;
            }
        }

        /// <summary>
        /// The NX journal identifier of this object.
        /// </summary>
        /// <returns>String.</returns>
        public string JournalIdentifier(bool alwaysRetrieveCurrentValue = false)
        {
            // Uses the same lazy pattern as GetInternalKey but reads BasePart.JournalIdentifier;
            // UpdateCachedName forces this value to be re-read after a rename.
            if (_cachedJournalIdentifier == null || alwaysRetrieveCurrentValue && System.Threading.Thread.CurrentThread.ManagedThreadId == Settings.Instance.StartupThreadId)
            {
                Message.LogIfNotInStartupThread("id:'" + _cachedInternalKey + "'/'" + _wrapperId + "', thread:'" + System.Threading.Thread.CurrentThread.ManagedThreadId + "' -> API ('" + _basePart.ToString() + "'/'" + _basePart.Leaf + "')");

                _cachedJournalIdentifier = _basePart.JournalIdentifier;
            }

            return _cachedJournalIdentifier;
        }

        /// <summary>
        /// This method returns the name of the part, without its path.
        /// </summary>
        /// <param name="alwaysRetrieveCurrentValue"></param>
        /// <returns>String.</returns>
        public string Leaf(bool alwaysRetrieveCurrentValue = false)
        {
            // Leaf is cached separately from _cachedName, although both come from BasePart.Leaf,
            // so refreshing one does not refresh the other.
            if (_cachedLeaf == null || alwaysRetrieveCurrentValue && System.Threading.Thread.CurrentThread.ManagedThreadId == Settings.Instance.StartupThreadId)
            {
                Message.LogIfNotInStartupThread("id:'" + _cachedInternalKey + "'/'" + _wrapperId + "', thread:'" + System.Threading.Thread.CurrentThread.ManagedThreadId + "' -> API ('" + _basePart.ToString() + "'/'" + _basePart.Leaf + "')");

                _cachedLeaf = _basePart.Leaf;
            }

            return _cachedLeaf;
        }

        /// <summary>
        /// This method used to call this Base CAD's underlying data's 'Tag'.
        /// </summary>
        /// <returns>A NX.Tag.</returns>
        public NXOpen.Tag Tag(bool alwaysRetrieveCurrentValue = false)
        {
            // Precedence differs from the other getters here: | binds tighter than &&, so the test
            // is (Tag.Null OR forced) AND startup thread. A tag not yet read is therefore only
            // fetched on the startup thread; elsewhere Tag.Null is returned.
            if (_cachedTag == NXOpen.Tag.Null | alwaysRetrieveCurrentValue && System.Threading.Thread.CurrentThread.ManagedThreadId == Settings.Instance.StartupThreadId)
            {
                Message.LogIfNotInStartupThread("id:'" + _cachedInternalKey + "'/'" + _wrapperId + "', thread:'" + System.Threading.Thread.CurrentThread.ManagedThreadId + "' -> API ('" + _basePart.ToString() + "'/'" + _basePart.Tag + "')");

                _cachedTag = _basePart.Tag;
            }

            return _cachedTag;
        }

        /// <summary>
        /// Gets whether this comp's underlying CAD data exists in memory this CAD client session.
        /// </summary>
        /// <returns>A bool, true if this underlying CAD object exists in the CAD session, false otherwise.</returns>
        public bool ExistsInSession()
        {
            try
            {
                // The result is discarded; only whether NX can resolve the tag matters, and any
                // exception is taken to mean the object is no longer in the session.
                NXOpen.Utilities.NXObjectManager.Get(Tag());
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets the full path of the file.
        /// </summary>
        /// <param name="alwaysRetrieveCurrentValue"></param>
        /// <returns>string representing the full path.</returns>
        public string FullPath(bool alwaysRetrieveCurrentValue = false)
        {
            if (_cachedFullPath == null || alwaysRetrieveCurrentValue && System.Threading.Thread.CurrentThread.ManagedThreadId == Settings.Instance.StartupThreadId)
            {
                Message.LogIfNotInStartupThread("id:'" + _cachedInternalKey + "'/'" + _wrapperId + "', thread:'" + System.Threading.Thread.CurrentThread.ManagedThreadId + "' -> API ('" + _basePart.ToString() + "'/'" + _basePart.Leaf + "')");

                _cachedFullPath = _basePart.FullPath;
            }

            return _cachedFullPath;
        }

        /// <summary>
        /// Checks whether this part is fully loaded.
        /// </summary>
        /// <param name="alwaysRetrieveCurrentValue"></param>
        public bool IsFullyLoaded(bool alwaysRetrieveCurrentValue = false)
        {
            if (_cachedIsFullyLoaded == null || alwaysRetrieveCurrentValue && System.Threading.Thread.CurrentThread.ManagedThreadId == Settings.Instance.StartupThreadId)
            {
                Message.LogIfNotInStartupThread("id:'" + _cachedInternalKey + "'/'" + _wrapperId + "', thread:'" + System.Threading.Thread.CurrentThread.ManagedThreadId + "' -> API ('" + _basePart.ToString() + "'/'" + _basePart.Leaf + "')");

                // Stored as text such as "True"; bool.Parse below accepts that casing.
                _cachedIsFullyLoaded = _basePart.IsFullyLoaded.ToString();
            }

            return bool.Parse(_cachedIsFullyLoaded);
        }

        /// <summary>
        /// The underlying part will attempt to fully load itself.
        /// </summary>
        public void LoadFully()
        {
            // Off the startup thread this method does nothing, not even log, and the cache is left
            // as it was.
            if (System.Threading.Thread.CurrentThread.ManagedThreadId == Settings.Instance.StartupThreadId)
            {
                var status = _basePart.LoadFully();
                Message.LogIfNotInStartupThread("id:'" + _cachedInternalKey + "'/'" + _wrapperId + "', thread:'" + System.Threading.Thread.CurrentThread.ManagedThreadId + "' -> API (part load status:'" + status + "'");

                // Every cached value is refreshed because loading can change the load state, the
                // assembly, the drawing answer and the geometry answer.
                CacheAllValues(); // refresh the cache
            }
        }

        /// <summary>
        /// Fully loads this object's underlying part's data (not its child parts).
        /// </summary>
        public void LoadThisPartFully()
        {
            // Same thread rule as LoadFully, but this calls NX's LoadThisPartFully, which the
            // summary describes as loading only this part and not its children.
            if (System.Threading.Thread.CurrentThread.ManagedThreadId == Settings.Instance.StartupThreadId)
            {
                var status = _basePart.LoadThisPartFully();
                Message.LogIfNotInStartupThread("id:'" + _cachedInternalKey + "'/'" + _wrapperId + "', thread:'" + System.Threading.Thread.CurrentThread.ManagedThreadId + "' -> API (part load status:'" + status + "'");

                CacheAllValues(); // refresh the cache
            }
        }

        /// <summary>
        /// Gets whether the part has pending updates.
        /// </summary>
        /// <param name="alwaysRetrieveCurrentValue"></param>
        /// <returns>bool</returns>
        public bool IsModified(bool alwaysRetrieveCurrentValue = false)
        {
            if (_cachedIsModified == null || alwaysRetrieveCurrentValue && System.Threading.Thread.CurrentThread.ManagedThreadId == Settings.Instance.StartupThreadId)
            {
                Message.LogIfNotInStartupThread("id:'" + _cachedInternalKey + "'/'" + _wrapperId + "', thread:'" + System.Threading.Thread.CurrentThread.ManagedThreadId + "' -> API ('" + _basePart.ToString() + "'/'" + _basePart.Leaf + "')");

                _cachedIsModified = _basePart.IsModified.ToString();

                // A modified part is also logged through Message.Log, on any thread, each time the
                // value is re-read.
                if (_basePart.IsModified)
                {
                    Message.Log("OriginalBasePart.IsModified -> true for id:'" + _cachedInternalKey + "'/'" + _wrapperId + "', thread:'" + System.Threading.Thread.CurrentThread.ManagedThreadId + "' -> API ('" + _basePart.ToString() + "'/'" + _basePart.Leaf + "')");
                }
            }

            bool result = false;
            if (_cachedIsModified != null)
            {
                result = bool.Parse(_cachedIsModified);
            }

            return result;
        }

        /// <summary>
        /// Returns whether the given part has 3D geometry.
        /// </summary>
        /// <param name="alwaysRetrieveCurrentValue"></param>
        public bool Has3D(bool alwaysRetrieveCurrentValue = false)
        {
            if (_cachedHas3D == null || alwaysRetrieveCurrentValue && System.Threading.Thread.CurrentThread.ManagedThreadId == Settings.Instance.StartupThreadId)
            {
                Message.LogIfNotInStartupThread("id:'" + _cachedInternalKey + "'/'" + _wrapperId + "', thread:'" + System.Threading.Thread.CurrentThread.ManagedThreadId + "' -> API ('" + _basePart.ToString() + "'/'" + _basePart.Leaf + "')");

                // Goes through BasePartHas3D, which answers false for anything that is not an NX
                // Part.
                _cachedHas3D = BasePartHas3D(_basePart).ToString();
            }

            bool result = false;
            if (_cachedHas3D != null)
            {
                result = bool.Parse(_cachedHas3D);
            }

            return result;
        }

        /// <summary>
        /// Takes the first entry of the part's body collection: a non-null first body means the
        /// part has 3D geometry. A BasePart that is not a Part, or that has a null body collection,
        /// gives false.
        /// </summary>
        private bool BasePartHas3D(BasePart basePart)
        {
            if (System.Threading.Thread.CurrentThread.ManagedThreadId == Settings.Instance.StartupThreadId)
            {
                Message.LogIfNotInStartupThread("id:'" + _cachedInternalKey + "'/'" + _wrapperId + "', thread:'" + System.Threading.Thread.CurrentThread.ManagedThreadId + "' -> API ('" + _basePart.ToString() + "'/'" + _basePart.Leaf + "')");
            }

            if (basePart is Part part)
            {
                if (part.Bodies != null)
                {
                    var enumerator = part.Bodies.GetEnumerator();

                    enumerator.Reset();
                    enumerator.MoveNext();

                    if (enumerator.Current != null)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns whether the given part has drawing sheets.
        /// </summary>
        /// <param name="alwaysRetrieveCurrentValue"></param>
        public bool HasDrawing(bool alwaysRetrieveCurrentValue = false)
        {
            if (_cachedHasDrawing == null || alwaysRetrieveCurrentValue && System.Threading.Thread.CurrentThread.ManagedThreadId == Settings.Instance.StartupThreadId)
            {
                Message.LogIfNotInStartupThread("id:'" + _cachedInternalKey + "'/'" + _wrapperId + "', thread:'" + System.Threading.Thread.CurrentThread.ManagedThreadId + "' -> API ('" + _basePart.ToString() + "'/'" + _basePart.Leaf + "')");

                // Derived from the three-state string: only "1" gives true, so both "0" (no
                // sheets) and "-1" (part not fully loaded) give false. On a forced refresh from
                // the startup thread, HasDrawingStr is re-read as well.
                _cachedHasDrawing = (HasDrawingStr(alwaysRetrieveCurrentValue) == "1").ToString();
            }

            return bool.Parse(_cachedHasDrawing);
        }

        /// <summary>
        /// Returns whether the given part has drawing sheets.
        /// </summary>
        /// <param name="alwaysRetrieveCurrentValue"></param>
        /// <returns>0 === false, 1 === true, -1 === cannot get, the part is not fully loaded</returns>
        public string HasDrawingStr(bool alwaysRetrieveCurrentValue = false)
        {
            if (_cachedHasDrawingStr == null || alwaysRetrieveCurrentValue && System.Threading.Thread.CurrentThread.ManagedThreadId == Settings.Instance.StartupThreadId)
            {
                Message.LogIfNotInStartupThread("id:'" + _cachedInternalKey + "'/'" + _wrapperId + "', thread:'" + System.Threading.Thread.CurrentThread.ManagedThreadId + "' -> API ('" + _basePart.ToString() + "'/'" + _basePart.Leaf + "')");

                _cachedHasDrawingStr = BasePartHasDrawingStr(_basePart);
            }

            return _cachedHasDrawingStr;
        }

        /// <summary>
        /// Returns "-1" for a part that is not fully loaded before its type is even looked at, "1"
        /// when the first drawing sheet is non-null, and "0" otherwise, including for a BasePart
        /// that is not a Part.
        /// </summary>
        private string BasePartHasDrawingStr(BasePart basePart)
        {
            if (System.Threading.Thread.CurrentThread.ManagedThreadId == Settings.Instance.StartupThreadId)
            {
                Message.LogIfNotInStartupThread("id:'" + _cachedInternalKey + "'/'" + _wrapperId + "', thread:'" + System.Threading.Thread.CurrentThread.ManagedThreadId + "' -> API ('" + _basePart.ToString() + "'/'" + _basePart.Leaf + "')");
            }

            if (!basePart.IsFullyLoaded)
            {
                return "-1";
            }

            if (basePart is Part part)
            {
                if (part.DrawingSheets != null)
                {
                    var enumerator = part.DrawingSheets.GetEnumerator();

                    enumerator.Reset();
                    enumerator.MoveNext();

                    if (enumerator.Current != null)
                    {
                        return "1";
                    }
                }
            }

            return "0";
        }

        /// <summary>
        /// Gets this part's data component assembly.
        /// </summary>
        /// <param name="alwaysRetrieveCurrentValue"></param>
        /// <param name="doNotRetrieveIfPartIsNotYetFullyLoaded"></param>
        /// <returns>An IComponentAssembly, null if one does not exist.</returns>
        public IComponentAssembly ComponentAssembly(bool alwaysRetrieveCurrentValue = false, bool doNotRetrieveIfPartIsNotYetFullyLoaded = true)
        {
            // With the default doNotRetrieveIfPartIsNotYetFullyLoaded = true, a part that is not
            // fully loaded keeps its previous cache, so the first call may return null and later
            // calls retry until the part is loaded.
            if (_cachedComponentAssembly == null || alwaysRetrieveCurrentValue && System.Threading.Thread.CurrentThread.ManagedThreadId == Settings.Instance.StartupThreadId)
            {
                Message.LogIfNotInStartupThread("id:'" + _cachedInternalKey + "'/'" + _wrapperId + "', thread:'" + System.Threading.Thread.CurrentThread.ManagedThreadId + "' -> API ('" + _basePart.ToString() + "'/'" + _basePart.Leaf + "')");

                if (!doNotRetrieveIfPartIsNotYetFullyLoaded || _basePart.IsFullyLoaded)
                {
                    _cachedComponentAssembly = CadInfoUtil.ToIComponentAssembly(_basePart.ComponentAssembly);
                }
            }

            return _cachedComponentAssembly;
        }

        /// <summary>
        /// Gets the underlying <see cref="IComponent"/> of this CAD part's <see cref="IComponentAssembly"/> that belongs to this <see cref="IBasePart"/>.
        /// </summary>
        /// <param name="alwaysRetrieveCurrentValue"></param>
        /// <returns>The <see cref="IComponent"/> associated with this <see cref="IBasePart"/>'s <see cref="IComponentAssembly"/>, null if one is not found.</returns>
        public IComponent GetComponentInSession(bool alwaysRetrieveCurrentValue = false)
        {
            // Looks for this part among all the child components of the displayed part's assembly,
            // matched by leaf name.
            if (_cachedComponent == null || alwaysRetrieveCurrentValue && System.Threading.Thread.CurrentThread.ManagedThreadId == Settings.Instance.StartupThreadId)
            {
                Message.LogIfNotInStartupThread("id:'" + _cachedInternalKey + "'/'" + _wrapperId + "', thread:'" + System.Threading.Thread.CurrentThread.ManagedThreadId + "' -> API ('" + _basePart.ToString() + "'/'" + _basePart.Leaf + "')");

                // With no display part, the stored value, possibly null, is returned without any
                // search.
                Part displayPart = Session.GetSession().Parts.Display;
                if (displayPart == null)
                    return _cachedComponent;

                if (displayPart.ComponentAssembly.RootComponent != null)
                {
                    Dictionary<string, IComponent> compDictionary = CadInfoUtil.ToIComponent(displayPart.ComponentAssembly.RootComponent, false).GetAllChildComponents(alwaysRetrieveCurrentValue);

                    // A match is kept only if that component still exists in the session; when
                    // nothing matches, an earlier cached component is left in place rather than
                    // cleared.
                    if (compDictionary.ContainsKey(_basePart.Leaf) &&
                        compDictionary[_basePart.Leaf].CompExistsInSession)
                    {
                        _cachedComponent = compDictionary[_basePart.Leaf];
                    }
                }
            }

            return _cachedComponent;
        }

        /// <summary>
        /// Gets all the interpart parents for this part.
        /// </summary>
        /// <param name="alwaysRetrieveCurrentValue"></param>
        /// <returns>A Dictionary of string and IBasePart, the strings are the parent parts' names.</returns>
        public Dictionary<string, IBasePart> GetInterpartParents(bool alwaysRetrieveCurrentValue = false)
        {
            if (_cachedInterpartParents == null || alwaysRetrieveCurrentValue && System.Threading.Thread.CurrentThread.ManagedThreadId == Settings.Instance.StartupThreadId)
            {
                // The new dictionary is cached before the NX calls, so a failure leaves it empty
                // or partly filled, and it is still returned and kept.
                _cachedInterpartParents = new Dictionary<string, IBasePart>();

                try
                {
                    // For a BasePart that is not a Part this cast yields null and the next line
                    // throws, which the catch turns into an empty result.
                    Part workPart = _basePart as Part;
                    workPart.LoadWaveLinkFeatureParents();

                    Part[] partParents = workPart.GetInterpartParents();
                    foreach (Part part in partParents)
                    {
                        string sPartName = part.Leaf;
                        IBasePart newObject = CadInfoUtil.ToIBasePart(part, false);

                        // Add throws on a second parent with the same leaf; the catch then ends
                        // the loop, leaving the parents added so far.
                        _cachedInterpartParents.Add(sPartName, newObject);
                    }
                }
                catch (Exception ex)
                {
                    Message.Log("TELDEVIA.PDM.BL.Backend.NX.GetInterpartParents -> caught exception '" + ex.Message + "'");
                    Message.Log(ex.StackTrace);
                }
            }

            return _cachedInterpartParents;
        }

        /// <summary>
        /// Gets the Parts associated to a template part.
        /// </summary>
        /// <param name="alwaysRetrieveCurrentValue"></param>
        /// <returns>A string array of leaf names (or file names).</returns>
        public string[] GetFamilyPartMembers(bool alwaysRetrieveCurrentValue = false)
        {
            // Members are cached as the array of NX member names. For a part that is not a family
            // template the cache stays null, so every call queries NX again and returns null.
            try
            {
                if (_cachedFamilyMembers == null || alwaysRetrieveCurrentValue && System.Threading.Thread.CurrentThread.ManagedThreadId == Settings.Instance.StartupThreadId)
                {
                    NXOpen.UF.UFSession theUFSession = NXOpen.UF.UFSession.GetUFSession();
                    Boolean template_p;
                    theUFSession.Part.IsFamilyTemplate(_basePart.Tag, out template_p);

                    if (template_p == true)
                    {
                        // The cast to Part throws for other kinds of BasePart; that exception is
                        // caught below and logged.
                        NXOpen.PartFamily.TemplateManager Manager = ((NXOpen.Part)_basePart).NewPartFamilyTemplateManager();
                        NXOpen.PartFamily.Template PFT = Manager.GetPartFamilyTemplate();
                        if (PFT != null)
                        {
                            // Writes straight into the cache field, so a failure after this point
                            // still leaves the member names cached.
                            PFT.GetMembers(out _cachedFamilyMembers);
                            if (_cachedFamilyMembers.Length != 0)
                            {
                                // Fetches an instance definition for each member name and then
                                // disposes them all; only the names are kept.
                                NXOpen.PartFamily.InstanceDefinition[] newInst = new NXOpen.PartFamily.InstanceDefinition[_cachedFamilyMembers.Length];

                                for (int i = 0; i < _cachedFamilyMembers.Length; i++)
                                {
                                    NXOpen.PartFamily.InstanceDefinition destMem = Manager.GetInstanceDefinition(_cachedFamilyMembers[i]);
                                    newInst[i] = destMem;
                                }

                                for (int i = 0; i < _cachedFamilyMembers.Length; i++)
                                {
                                    newInst[i].Dispose();
                                }
                            }
                        }

                        Manager.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Message.Log("TELDEVIA.PDM.BL.Backend.NX.GetFamilyPartMembers -> caught exception '" + ex.Message + "'");
                Message.Log(ex.StackTrace);
            }

            return _cachedFamilyMembers;
        }

        /// <summary>
        /// Gets the Template associated to a part family part.
        /// </summary>
        /// <param name="alwaysRetrieveCurrentValue"></param>
        /// <returns>A string with the template's leaf (or file name), or and empty string if the base part is not a part family template.</returns>
        public string GetFamilyTemplate(bool alwaysRetrieveCurrentValue = false)
        {
            if (_cachedFamilyTemplate == null || alwaysRetrieveCurrentValue && System.Threading.Thread.CurrentThread.ManagedThreadId == Settings.Instance.StartupThreadId)
            {
                // Reset to empty first, so a part that is not a template gets "" and, because it
                // is non-null, that answer is cached.
                _cachedFamilyTemplate = "";

                // IsFamilyTemplate returns lowercase "true" or "false", hence the string
                // comparison; a forced refresh here also refreshes that value.
                if (this.IsFamilyTemplate(alwaysRetrieveCurrentValue).Equals("true"))
                {
                    NXOpen.UF.UFSession theUFSession = NXOpen.UF.UFSession.GetUFSession();
                    theUFSession.Part.AskTemplateFilename(_basePart.Tag, out _cachedFamilyTemplate);
                }
            }

            return _cachedFamilyTemplate;
        }

        /// <summary>
        /// Gets a string value indicating whether this part is a part family template.
        /// </summary>
        /// <param name="alwaysRetrieveCurrentValue"></param>
        /// <returns>A string value, "true" if this part is a part family template, "false" otherwise.</returns>
        public string IsFamilyTemplate(bool alwaysRetrieveCurrentValue = false)
        {
            // Asked through the UF API by tag; the answer is stored as lowercase "true" or
            // "false", unlike the bool caches above, which hold "True" or "False".
            if (_cachedIsFamilyTemplate == null || alwaysRetrieveCurrentValue && System.Threading.Thread.CurrentThread.ManagedThreadId == Settings.Instance.StartupThreadId)
            {
                bool template_p = false;
                NXOpen.UF.UFSession theUFSession = NXOpen.UF.UFSession.GetUFSession();
                theUFSession.Part.IsFamilyTemplate(_basePart.Tag, out template_p);

                bool instance_p = false;
                theUFSession.Part.IsFamilyInstance(_basePart.Tag, out instance_p);

                if (template_p == true)
                {
                    _cachedIsFamilyTemplate = "true";
                }
                else
                {
                    _cachedIsFamilyTemplate = "false";
                }
            }

            return _cachedIsFamilyTemplate;
        }

        /// <summary>
        /// Gets a string value indicating whether this part is a part family instance.
        /// </summary>
        /// <param name="alwaysRetrieveCurrentValue"></param>
        /// <returns>A string value, "true" if this part is a part family instance, "false" otherwise.</returns>
        public string BelongsToPartFamily(bool alwaysRetrieveCurrentValue = false)
        {
            // Same UF tag query as IsFamilyTemplate, but for family instances; an ordinary part
            // gets "false" from both methods.
            if (_cachedBelongsToPartFamily == null || alwaysRetrieveCurrentValue && System.Threading.Thread.CurrentThread.ManagedThreadId == Settings.Instance.StartupThreadId)
            {
                bool familyInstance_p = false;
                NXOpen.UF.UFSession theUFSession = NXOpen.UF.UFSession.GetUFSession();
                theUFSession.Part.IsFamilyInstance(_basePart.Tag, out familyInstance_p);

                if (familyInstance_p == true)
                {
                    _cachedBelongsToPartFamily = "true";
                }
                else
                {
                    _cachedBelongsToPartFamily = "false";
                }
            }

            return _cachedBelongsToPartFamily;
        }

        /// <summary>
        /// Imperial only when PartUnits prints as "Inches"; any other unit value gives Metric.
        /// </summary>
        public UnitSystem GetUnits()
        {
            var basePartUnits = _basePart.PartUnits;
            _basePart.UnitCollection.GetBase("Length");
            _basePart.UnitCollection.GetMeasureTypes("Length");

            if (basePartUnits.ToString().Equals("Inches"))
            {
                return UnitSystem.Imperial;
            }

            return UnitSystem.Metric;
        }

        /// <summary>
        /// Hands out the wrapped NX object itself, bypassing every cache.
        /// </summary>
        public BasePart GetOriginalBasePart()
        {
            return _basePart;
        }

        /// <summary>
        /// Delegates to NX on each call, so unlike GetInternalKey it is never served from the
        /// cache.
        /// </summary>
        public override string ToString()
        {
            return _basePart.ToString();
        }
    }

    /// <summary>
    /// The test mockup of <see cref="IBasePart"/>.
    /// </summary>
    public class MockupBasePart : MockupNxObject, IBasePart
    {
        /// <summary>
        /// Test double: answers come from the PDM object's attributes through Attr, and NX is never
        /// called.
        /// </summary>
        public MockupBasePart(IPdmObj pdmObject)
            : base(pdmObject)
        {
        }

        public string Leaf(bool alwaysRetrieveCurrentValue = false) { return Attr["Leaf"]; }
        public string FullPath(bool alwaysRetrieveCurrentValue = false) { return Attr["FullPath"]; }
        /// <summary>
        /// Boolean answers are true only when the attribute exists and equals "true" exactly; a
        /// missing attribute gives false.
        /// </summary>
        public bool IsFullyLoaded(bool alwaysRetrieveCurrentValue = false) { return (Attr.ContainsKey("IsFullyLoaded") && Attr["IsFullyLoaded"] == "true"); }
        public void LoadFully() { }
        public void LoadThisPartFully() { }
        public bool IsModified(bool alwaysRetrieveCurrentValue = false) { return (Attr.ContainsKey("IsModified") && Attr["IsModified"] == "true"); }
        public bool Has3D(bool alwaysRetrieveCurrentValue = false) { return (Attr.ContainsKey("Has3D") && Attr["Has3D"] == "true"); }
        /// <summary>
        /// Follows the same three-state convention as the NX wrapper; with no HasDrawingStr
        /// attribute, the default "-1" makes HasDrawing false.
        /// </summary>
        public bool HasDrawing(bool alwaysRetrieveCurrentValue = false) { return HasDrawingStr() == "1"; }
        public string HasDrawingStr(bool alwaysRetrieveCurrentValue = false) { return Attr.ContainsKey("HasDrawingStr") ? Attr["HasDrawingStr"] : "-1"; }
        /// <summary>
        /// Relations the mock does not model return null rather than empty collections.
        /// </summary>
        public IComponentAssembly ComponentAssembly(bool alwaysRetrieveCurrentValue = false, bool doNotRetrieveIfPartIsNotYetFullyLoaded = true) { return null; }
        public IComponent GetComponentInSession(bool alwaysRetrieveCurrentValue = false) { return null; }
        public System.Collections.Generic.Dictionary<string, IBasePart> GetInterpartParents(bool alwaysRetrieveCurrentValue = false) { return null; }
        public string[] GetFamilyPartMembers(bool alwaysRetrieveCurrentValue = false) { return null; }
        public string IsFamilyTemplate(bool alwaysRetrieveCurrentValue = false) { return "false"; }
        public string BelongsToPartFamily(bool alwaysRetrieveCurrentValue = false) { return "false"; }
        /// <summary>
        /// Returns null, where the NX wrapper returns "" for a part that is not a family template.
        /// </summary>
        public string GetFamilyTemplate(bool alwaysRetrieveCurrentValue = false) { return null; }
        public void CacheAllValues() { }
        /// <summary>
        /// The mock always reports being in the session, and CacheAllValues and the load methods do
        /// nothing.
        /// </summary>
        public bool ExistsInSession() { return true; }

        /// <summary>
        /// Always Metric, whatever the attributes say.
        /// </summary>
        public UnitSystem GetUnits()
        {
            return UnitSystem.Metric;
        }
    }
}
