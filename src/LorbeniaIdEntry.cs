namespace BrivoZo
{
    /// <summary>
    /// One entry of the Recent or Trusted IDs lists.
    /// </summary>
    public class LorbeniaIdEntry
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";

        public string DisplayName =>
            BrivoZo_Utils.SeparateIn4Digits(Id ?? "") + (string.IsNullOrWhiteSpace(Name) ? "" : " - " + Name);
    }
}
