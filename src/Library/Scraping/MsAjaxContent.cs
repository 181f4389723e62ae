/*
 * Parses an ASP.NET AJAX partial-page response, a chain of size|type|id|content| records, into
 * DeltaNode objects on first access and caches them. Scraper reads hidden-field nodes from it to
 * refresh view state. GetUpdatePanelById wraps one panel's markup as HtmlContent for the usual
 * lookups.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using ZenveMex.Extensions;

namespace ZenveMex.Scraping
{
    public class MsAjaxContent : HtmlContent
    {
        protected List<DeltaNode> deltaNodes;
        public MsAjaxContent(string html) : base(html) { }

        public List<DeltaNode> DeltaNodes
        {
            get
            {
                if (deltaNodes == null)
                {
                    deltaNodes = new List<DeltaNode>();
                    string c = Content;
                    try
                    {
                        while (true)
                        {
                            // Each pass reads the length prefix, takes exactly size characters as
                            // the content, then skips the following | to leave the rest. Example:
                            // 3|updatePanel|p1|abc|0|hiddenField|x|| gives abc, then an empty
                            // node, and the empty remainder ends the loop.
                            var m = c.Match(@"^(?'size'\d+)\|(?'type'[^\|]*)\|(?'id'[^\|]*)\|(?'content'.*)$", 0);
                            if (!m.Success) break;

                            var size = int.Parse(m.Groups["size"].Value);
                            deltaNodes.Add(new DeltaNode
                            {
                                Type = (DeltaNodeType)Enum.Parse(typeof(DeltaNodeType), m.Groups["type"].Value, true),
                                Id = m.Groups["id"].Value,
                                Content = m.Groups["content"].Value.Substring(0, size),
                            });
                            c = m.Groups["content"].Value.Substring(size + 1);
                        }
                    }
                    catch
                    {
                        // Any parse error becomes a FormatException, such as an unknown type name
                        // or a size longer than the remaining text. The list was assigned before
                        // parsing, so a later access returns the nodes parsed so far.
                        throw new FormatException("Error parsing Html Content into MS Ajax Content");
                    }
                }
                return deltaNodes;
            }
        }

        /// <summary>
        /// Returns the first updatePanel node with exactly this id, or null.
        /// </summary>
        public HtmlContent GetUpdatePanelById(string id)
        {
            DeltaNode n =
                DeltaNodes.Where(
                    dn => dn.Type == DeltaNodeType.updatePanel && dn.Id == id)
                    .FirstOrDefault();
            if (n == null) return null;

            return new HtmlContent(n.Content);
        }
    }
}
