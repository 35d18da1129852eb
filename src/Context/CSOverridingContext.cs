using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;

namespace Autodesk.Map.IM.Exchange.AddData.Context
{
    /// <summary>
    /// Context holding the original and overriding coordinate system of one spatial context.
    /// </summary>
    public class CSOverridingContext : ContextBase
    {
        /// <summary>
        /// Stays null until OriginalCSCode is set; CSCodeDisplayText is then kept in step with it,
        /// showing the Unknown resource for null or empty.
        /// </summary>
        private string originalCsCode = null;
        private ObservableCollection<string> relatedFeatureClassList = null;
        /// <summary>
        /// Never set on its own: only the OverridingCSCode setter writes it, so it is true exactly
        /// when the override code is non-empty.
        /// </summary>
        private bool isOverridingRemovable = false;
        private string spaticalCxtName = string.Empty;
        private string overridingCsCode = string.Empty;
        /// <summary>
        /// -1 means no list; the RelatedFeatureClassList setter moves it to 0 or back to -1
        /// whenever the list reference changes.
        /// </summary>
        private int relatedFeatureClassListIndex = -1;

        public CSOverridingContext()
        {
            // Without this the display text would be null rather than empty until OriginalCSCode
            // is first assigned.
            this.CSCodeDisplayText = string.Empty;
        }

        /// <summary>
        /// Copies the backing fields directly so no change notifications fire and CSCodeDisplayText
        /// is taken as is, not recomputed from the code.
        /// </summary>
        public CSOverridingContext(CSOverridingContext from)
        {
            this.isOverridingRemovable = from.isOverridingRemovable;
            this.originalCsCode = from.originalCsCode;
            this.overridingCsCode = from.overridingCsCode;
            this.spaticalCxtName = from.spaticalCxtName;
            this.CSCodeDisplayText = from.CSCodeDisplayText;
            this.CoordinateSystem = from.CoordinateSystem;
            this.CoordinateSystemWKT = from.CoordinateSystemWKT;
            this.Description = from.Description;
            if (from.RelatedFeatureClassList != null)
            {
                // The list gets a new collection so edits to the copy's entries do not show up in
                // the source context. The strings themselves are shared.
                this.RelatedFeatureClassList = new ObservableCollection<string>(from.RelatedFeatureClassList);
            }
            else
            {
                this.RelatedFeatureClassList = null;
            }
            // The copy constructor sets RelatedFeatureClassList through its setter, which sets the
            // index to 0. The source's selected index is therefore not carried over.
            this.IsActive = from.IsActive;
        }

        /// <summary>
        /// Spatial context name.
        /// </summary>
        public string SpatialContextName
        {
            get { return this.spaticalCxtName; }
            set 
            {
                if (this.spaticalCxtName != value)
                {
                    this.spaticalCxtName = value;
                    NotifyChange("SpatialContextName");
                }
            }
        }

        public string CSCodeDisplayText { get; set; }

        /// <summary>
        /// The Currentd CS code.
        /// </summary>
        public string OriginalCSCode
        {
            get { return this.originalCsCode; }
            set 
            {
                if (this.originalCsCode != value)
                {
                    this.originalCsCode = value;

                    // The notification comes before CSCodeDisplayText is updated.
                    // CSCodeDisplayText is a plain auto-property and raises no change notification
                    // of its own.
                    NotifyChange("OriginalCSCode");

                    // Null and empty are both shown as the Unknown resource text; any other code
                    // is shown verbatim.
                    if (string.IsNullOrEmpty(value))
                    {
                        CSCodeDisplayText = Autodesk.Map.IM.Exchange.AddData.Properties.Resources.Unknown;
                        return;
                    }

                    CSCodeDisplayText = value;
                }
            }
        }

        /// <summary>
        ///  Customized coordinate system code
        /// </summary>
        public string OverridingCSCode
        {
            get { return this.overridingCsCode; }
            set
            {
                if (this.overridingCsCode != value)
                {
                    this.overridingCsCode = value;

                    NotifyChange("OverridingCSCode");

                    // Null and empty both clear the removable flag. The notification below is
                    // raised on every change, even when the flag keeps its value.
                    this.isOverridingRemovable = string.IsNullOrEmpty(value) ? false : true;
                    NotifyChange("IsOverridingRemovable");
                }
            }
        }

        /// <summary>
        /// Related feature class list if available, optional
        /// </summary>
        public ObservableCollection<string> RelatedFeatureClassList
        {
            get { return this.relatedFeatureClassList; }
            set
            {
                // The check is by reference, so assigning the same collection instance again does
                // not reset the selected index. A different collection with equal contents does
                // reset it.
                if (!ReferenceEquals(this.relatedFeatureClassList, value))
                {
                    this.relatedFeatureClassList = value;
                    NotifyChange("RelatedFeatureClassList");
                    if (null == value)
                    {
                        // A null list forces the index to -1 so the UI shows no selection.
                        this.RelatedFeatureClassListIndex = -1;
                    }
                    else
                    {
                        // A new list always selects its first entry. This holds even for an empty
                        // list, where index 0 has no item behind it.
                        this.RelatedFeatureClassListIndex = 0;                   
                    }
                }
            }
        }

        /// <summary>
        /// The index of selected featureclass in related featureclasses.
        /// </summary>
        public int RelatedFeatureClassListIndex
        {
            get { return this.relatedFeatureClassListIndex; }
            set
            {
                if (this.relatedFeatureClassListIndex != value)
                {
                    this.relatedFeatureClassListIndex = value;
                    NotifyChange("RelatedFeatureClassListIndex");
                }
            }
        }

        /// <summary>
        /// Description of the Spatial Context
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// CS code defined in coordinate system dictionary file.
        /// </summary>
        public string CoordinateSystem { get; set; }

        /// <summary>
        /// The WKT of CoordinateSystem defined in coordinate system dictionary file.
        /// </summary>
        public string CoordinateSystemWKT { get; set; }

        /// <summary>
        /// Only when the OverridingCSCode has valid value, CoordinateSystemOverridingRemove button can be used.
        /// </summary>
        public bool IsOverridingRemovable
        {
            // There is no setter; the value only changes through OverridingCSCode.
            get
            {
                return this.isOverridingRemovable;
            }
        }

        /// <summary>
        /// (Only works when multiple spatial context mode is supported) If this property is true, the spatialcontext will
        /// be set to be active one in FDO provider after the extracting/importing is done.
        /// </summary>
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// CSOverridingContext list maintains all override coordinate systems for one data source
    /// </summary>
    public class CSOverridingContextList : List<CSOverridingContext>
    {
        /// <summary>
        /// Returns true if any context has a non-empty overriding CS code, otherwise returns false.
        /// </summary>
        public bool HasCoordinateSystemOverridden
        {
            get
            {
                // An empty list reports no override.
                if (0 == Count) return false;
                foreach (var cscontext in this)
                {
                    // This matches string.IsNullOrEmpty. Whitespace-only codes count as
                    // overridden.
                    if (cscontext.OverridingCSCode != null && cscontext.OverridingCSCode != string.Empty)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Kept as an alias so existing callers keep compiling; it returns exactly the same value.
        /// </summary>
        [Obsolete("Please use HasCoordinateSystemOverridden instead.")]
        public bool IsCoorinateSystemsOrerridden
        {
            get { return HasCoordinateSystemOverridden; }
        }
    }
}
