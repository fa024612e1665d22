/*
 * Wraps the error list of a signal check; the constructor replaces the initial empty list with the
 * passed one.
 */
using System.Collections.Generic;
using MelroFen.Models;

namespace MelroFen.Analyze
{
    public class CheckSignalsResult
    {
        public List<ErrorListItemModel> Errors = new();

        public CheckSignalsResult(List<ErrorListItemModel> errors)
        {
            Errors = errors;
        }
    }
}
