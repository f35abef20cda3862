/*
 * Members filled in by DeferOtherMods, holding resolved methods to split and Chameleon's reflected
 * fields and methods.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

public partial class LazyLanding
{
    private static List<MethodInfo> splitInside;
    private static FieldInfo chameleonDone;
    private static FieldInfo chameleonApply;
    private static Action chameleonGetReferences;
    private static Action chameleonGetSharedAssets;
}
