using System;
using Rhino;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// Settings for the layer commands.
    /// </summary>
    public sealed class LayerNewSettings
    {
        const string File = "layernew";
        static LayerNewSettings current;

        /// <summary>
        /// Where a new layer is put: "top" in the root, or under the current
        /// layer, or "beside" it as another child of its parent.
        /// </summary>
        public string Place { get; set; } = "under";

        public static readonly string[] Places = { "top", "under", "beside" };

        /// <summary>
        /// The colour a new layer gets when it is not a random one.
        /// </summary>
        public int Color { get; set; } = unchecked((int)0xff000000);

        /// <summary>
        /// Whether a new layer gets a colour picked at random rather than 
        /// the set one.
        /// </summary>
        public bool Random { get; set; }

        /// <summary>
        /// The colour the next layer is given.
        /// </summary>
        public System.Drawing.Color ColorFor(RhinoDoc doc, Guid pid)
        {
            // Alpha is forced to 255 whatever is stored in Color, so a new layer is never
            // see-through.
            if (!Random) return System.Drawing.Color.FromArgb(0xff, System.Drawing.Color.FromArgb(Color));
            return LayerTree.DistinctColor(doc, pid);
        }

        public static LayerNewSettings Current
        {
            get
            {
                // The settings load once and are kept, so later changes go through this one shared
                // copy.
                if (current != null) return current;
                LayerNewSettings s = Store.Load<LayerNewSettings>(File);
                // A stored Place not in Places is replaced through OneOf, so ParentFor gets a
                // known value.
                s.Place = Store.OneOf(s.Place, Places);
                current = s;
                return s;
            }
        }

        public void Save() => Store.Save(File, this);

        public void Reset()
        {
            LayerNewSettings d = new LayerNewSettings();
            // The values come from a fresh instance, so Reset always matches the property
            // defaults.
            Place = d.Place;
            Random = d.Random;
            Color = d.Color;
            Save();
        }

        /// <summary>
        /// The parent layer of a new layer: the current one under it, or beside
        /// it under the next up, or none at all at the top level.
        /// </summary>
        public static Guid ParentFor(RhinoDoc doc, string place)
        {
            var current = doc.Layers.CurrentLayer;
            switch (place)
            {
                case "under": return current.Id;
                // For a layer at the root, ParentLayerId is Guid.Empty, so "beside" then puts the
                // new layer at the top as well.
                case "beside": return current.ParentLayerId;
                // Any value not listed, "top" included, gives Guid.Empty, meaning no parent.
                default: return Guid.Empty;
            }
        }
    }
}
