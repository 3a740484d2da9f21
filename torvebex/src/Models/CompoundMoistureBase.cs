namespace torvebex.Models
{
    /// <summary>
    /// One choice in a compound's moisture basis list.
    /// </summary>
    public class CompoundMoistureBase
    {
        public double? Value { get; set; }

        public override string ToString() => MoistureBase.GetStringRepresentation(Value);
    }
}
