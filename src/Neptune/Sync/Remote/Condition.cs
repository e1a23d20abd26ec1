/*
 * Internal data holder that pairs an operator name with its argument array.
 */
using System;
using Newtonsoft.Json;

namespace quaritor.Neptune.Sync.Remote
{
    internal class Condition
    {
        public string op { get; set; }
        public Object[] args { get; set; }
    }
}
