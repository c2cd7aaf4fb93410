/*
 * Selects the overwrite scheme that EraseMethodFactory.CreateFillMethods turns into fill passes.
 */
namespace MelsaRa.SafeErase.Function.Core;

public enum EraseMethod
{
    Zeros,
    Nsa3,
    Nsa7,
    Bsi,
    Gutmann,
    Random,
    Solid,
}
