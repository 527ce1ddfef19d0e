/*
 * Plain serializable data holder whose public fields are not checked.
 */
using System;
using System.Collections.Generic;

namespace PribeTec.Core
{
    [Serializable]
    public sealed class DeckState
    {
        public string id;
        /// <summary>
        /// Starts as an empty list, not null, when constructed.
        /// </summary>
        public List<string> cards = new List<string>();
    }
}
