/*
 * Extends an efile with the category and the state submission type that the manifest builder
 * writes out.
 */
using Sollavo.Taxes.ElectronicFiling.Proxy;

namespace Sollavo.Taxes.ElectronicFiling
{
    public enum SubmissionCategoryType
    {
        StateReturn,
        OtherStateForm537
    }

    public interface ITwEfile : IEfile
    {
        SubmissionCategoryType SubmissionCategoryCd { get; }
        string StateSubmissionTyp { get; set; }
    }
}
