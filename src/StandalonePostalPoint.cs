/*
 * Pairs a postal code, normalized at construction, with a Rage world position.
 */
namespace RenvoLix
{
    internal sealed class StandalonePostalPoint
    {
        public StandalonePostalPoint(string code, Rage.Vector3 position)
        {
            // Code only ever holds the normalized form, since its setter is private.
            Code = StandalonePostalService.NormalizePostalCode(code);
            Position = position;
        }

        public string Code { get; private set; }
        public Rage.Vector3 Position { get; private set; }
    }
}
