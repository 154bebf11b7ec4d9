namespace fendenix
{
    partial class RangeConverter
    {
    }
}
