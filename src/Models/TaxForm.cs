/*
 * Explicit numbers keep each form's integer value stable when reordered.
 */
namespace dalsaNo.Models;

public enum TaxForm
{
    W2 = 0,
    Form1099 = 1
}
