/*
 * Holds four named eleven-value float tables as static readonly arrays. Readonly fixes only the
 * array reference, so writing an element changes the shared table for every user.
 */
namespace SELRIVANConsole.ViewModels;

public static class MechDefaults
{
    public static readonly float[] Street = { 100, 100,  80,  65,  50,  35,  30,  25,  20,  10,   0 };
    public static readonly float[] Race   = { 100, 100,  80,  50,  30,  15,   8,   5,   0,   0,   0 };
    public static readonly float[] Valet  = { 100, 100,  95,  90,  85,  80,  75,  70,  65,  62.5f, 60 };
    public static readonly float[] Least  = { 100, 100,  95,  85,  75,  65,  55,  45,  45,  45,  45 };
}
