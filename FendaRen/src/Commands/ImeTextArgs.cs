/*
 * Carries an input-method text segment with its start and length.
 */
namespace FendaRen.Commands
{
    public sealed class ImeTextArgs
    {
        public string Segment { get; set; }
        public int Start { get; set; }
        public int Length { get; set; }
    }
}
