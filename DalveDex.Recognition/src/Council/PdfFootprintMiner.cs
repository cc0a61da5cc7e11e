namespace DalveDex.Recognition.Council;

public sealed partial class PdfFootprintMiner
{
}
