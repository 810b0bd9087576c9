/*
 * Two plain data holders: a node with text, filter and grouping fields, a level, a leaf flag and a
 * count, and a download outcome given as a file path and byte count.
 */
namespace PelnoTia.Addin.Modern.Models
{
    public class ModernProNavigationNode
    {
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string QueryValue { get; set; }
        public string TaxonomyPath { get; set; }
        public string TaxonomyFilterValue { get; set; }
        public string DisplayPath { get; set; }
        public string Category { get; set; }
        public string Subcategory { get; set; }
        public string PackageGroup { get; set; }
        public int Level { get; set; }
        public bool IsLeaf { get; set; }
        public int Count { get; set; }

        /// <summary>
        /// Uses pt-BR digit grouping, so 1 gives "1 item", 1500 gives "1.500 itens", and 0 gives "0
        /// itens".
        /// </summary>
        public string CountText
        {
            get
            {
                if (Count == 1) return "1 item";
                return Count.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) + " itens";
            }
        }
    }


    public class ModernDownloadResult
    {
        public string FilePath { get; set; }
        public long BytesWritten { get; set; }
    }
}
