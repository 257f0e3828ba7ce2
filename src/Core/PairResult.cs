/*
 * Carries the outcome of a pairing attempt as settable properties: a success flag, a token, three
 * names and an error text.
 */
using System.Windows;
using PCSolver.Core;

namespace PCSolver.Core
{
    public class PairResult
    {
        public bool Ok { get; set; }
        public string Token { get; set; }
        public string ShopName { get; set; }
        public string CustomerName { get; set; }
        public string TechName { get; set; }
        public string Error { get; set; }
    }
}
