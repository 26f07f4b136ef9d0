namespace Sollavo.Taxes.ElectronicFiling.Proxy
{
    // an efile as the packager host hands it in
    public interface IEfile
    {
        byte[] Data { get; }
        /// <summary>
        /// SubmissionId names the form entry, as in Forms/0001.xml.
        /// </summary>
        string SubmissionId { get; }
        string AgencyId { get; }
    }
}
