/*
 * Names the three BGA layers a BMS chart distinguishes: base, poor and layer.
 */
namespace ProjectQuint.Core.Bms
{
    public enum BmsBgaLayer { Base, Poor, Layer }
}
