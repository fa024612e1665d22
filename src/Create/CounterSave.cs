/*
 * Holds a counter string, a layer number and a range string, all set together by the constructor
 * and changeable afterwards.
 */
using System;

namespace MelroFen.Create
{
    class CounterSave
    {
        public CounterSave(string pCounter, int pLayer, string pRange)
        {
            Counter = pCounter;
            Layer = pLayer;
            Range = pRange;
        }

        public string Counter { get; set; }
        public int Layer { get; set; }
        public string Range { get; set; }
    }
}
