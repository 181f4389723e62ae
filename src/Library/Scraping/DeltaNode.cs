/*
 * One parsed delta entry: its type, id and content text.
 */
using System;

namespace ZenveMex.Scraping
{
    public class DeltaNode
    {
        public DeltaNodeType Type { get; set; }
        public string Id { get; set; }
        public string Content { get; set; }
    }
}
