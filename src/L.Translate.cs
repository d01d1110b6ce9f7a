/*
 * The WPF half of L: rewrites the text already on screen when the language changes. Translate walks
 * an element's logical tree and remembers each control's Portuguese source text, so the same
 * control can be switched between languages any number of times.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Norsania
{
    public static partial class L
    {
        /// <summary>
        /// For each element, this maps a slot name to a pair: the Portuguese source and the exact
        /// string last written into that slot. Once a control shows English, its source could not
        /// be recovered from the table, which only maps Portuguese outward, so the source is kept
        /// here. The weak table does not keep elements alive, and its entries disappear when an
        /// element is collected.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DependencyObject,
            Dictionary<string, (string pt, string shown)>> Originals =
            new System.Runtime.CompilerServices.ConditionalWeakTable<DependencyObject,
                Dictionary<string, (string pt, string shown)>>();

        // Devolve a string já traduzida, ou null quando o app tornou a definir
        // o texto desde a última tradução (registro descartado).
        static string Next(DependencyObject o, string slot, string current)
        {
            // The first visit to an element creates an empty per-element map, which then holds one
            // record per translated property.
            var originals = Originals.GetOrCreateValue(o);
            // Example: a TextBlock showing "Fechar" with Lang "en" records ("Fechar", "Close").
            // After a switch to "es", the current text "Close" equals the recorded shown text, so
            // T("Fechar") yields "Cerrar" and the record becomes ("Fechar", "Cerrar").
            if (originals.TryGetValue(slot, out var orig))
            {
                // If the app has since set different text, for example a status message, the
                // record is stale. It is dropped and the property is left alone in this pass. The
                // next Translate call then treats the new text as a fresh source.
                if (current != orig.shown) { originals.Remove(slot); return null; }
                string translated = T(orig.pt);
                originals[slot] = (orig.pt, translated);
                return translated;
            }
            // On first sight, the current text is taken as the Portuguese source. It is recorded
            // even when it is not in the table, with shown equal to source, so later passes can
            // still detect app changes.
            string p = T(current);
            originals[slot] = (current, p);
            return p;
        }

        /// <summary>Reescreve recursivamente a propriedade visível de cada controle
        /// que exibe texto. Só troca o que bate com o dicionário; tudo o mais
        /// segue igual.</summary>
        public static void Translate(DependencyObject root)
        {
            // The length pattern skips both null and empty titles. Each property uses its own slot
            // name, so one element can carry several independent records.
            if (root is Window win && win.Title is { Length: > 0 } wt)
            {
                string nt = Next(win, "title", wt);
                if (nt != null) win.Title = nt;
            }
            // Setting Text replaces all of a TextBlock's inlines. For this reason, blocks made of
            // several runs or formatted spans are skipped rather than flattened into plain text.
            if (root is TextBlock tb && tb.Text is { Length: > 0 } ttc && tb.Inlines.Count <= 1)
            {
                string nt = Next(tb, "text", ttc);
                if (nt != null) tb.Text = nt;
            }
            // This covers menu items and other header-bearing item controls. Only plain string
            // headers are translated. Element headers are left as they are, and reached, when
            // logical children, through the recursion below.
            if (root is HeaderedItemsControl hic && hic.Header is string hs)
            {
                string nh = Next(hic, "header", hs);
                if (nh != null) hic.Header = nh;
            }
            // A Window is itself a ContentControl, and its title is already handled above, so it
            // is excluded here. Buttons, labels and check boxes with string content are matched.
            // Non-string content is visited through the logical tree instead.
            if (root is ContentControl cc && cc.Content is string cs && root is not Window)
            {
                string nc = Next(cc, "content", cs);
                if (nc != null) cc.Content = nc;
            }
            if (root is FrameworkElement fe)
            {
                // Only string tooltips are rewritten. A ToolTip object or element is left
                // unchanged.
                if (fe.ToolTip is string tt)
                {
                    string nt = Next(fe, "tip", tt);
                    if (nt != null) fe.ToolTip = nt;
                }
                // This is the name that screen readers announce. An empty value means none is set,
                // and it is not recorded.
                string an = AutomationProperties.GetName(fe);
                if (!string.IsNullOrEmpty(an))
                {
                    string aname = Next(fe, "aname", an);
                    if (aname != null) AutomationProperties.SetName(fe, aname);
                }
            }
            // Only the logical tree is walked, so parts generated by control templates are not
            // visited. Children that are not dependency objects, such as string items, are skipped
            // by the type test. Recursion depth equals the depth of the tree. Because this reads
            // and writes dependency properties, the whole walk must run on the elements' UI
            // thread.
            foreach (object ch in LogicalTreeHelper.GetChildren(root))
                if (ch is DependencyObject d) Translate(d);
        }
    }
}
