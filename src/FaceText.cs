using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using Newtonsoft.Json.Linq;

namespace CWRepoMonsters
{
    /// Longer face text. The game holds it to three characters when typing at the
    /// terminal and in the visor's own check; both caps read world.json instead.
    public static class FaceText
    {
        /// The limit: world.json's face_text_max, or five when there is none.
        public static int Max
        {
            get
            {
                JToken t = Plugin.Cache?.World?.Raw?["face_text_max"];
                // The value is read on every call, so a world.json reload takes effect at once. A
                // value that is not a whole number throws in the cast.
                return t != null ? (int)t : 5;
            }
        }

        /// Every `Ldc_I4_3` in the method becomes a call to the limit's getter.
        internal static IEnumerable<CodeInstruction> ReplaceThree(
            IEnumerable<CodeInstruction> code, string where)
        {
            System.Reflection.MethodInfo getter =
                AccessTools.PropertyGetter(typeof(FaceText), nameof(Max));
            int n = 0;
            foreach (CodeInstruction i in code)
            {
                if (i.opcode == OpCodes.Ldc_I4_3)
                {
                    n++;
                    // The call has no arguments and pushes an int, so the stack stays as it was
                    // with the constant.
                    i.opcode = OpCodes.Call;
                    i.operand = getter;
                }
                yield return i;
            }
            Log.Info($"Face text limit: {where} patched ({n} places)");
        }
    }

    /// Typing the face at the terminal.
    [HarmonyPatch(typeof(PlayerCustomizer), "TypeWithKeyboard")]
    internal static class FaceTypingPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            => FaceText.ReplaceThree(code, "terminal typing");
    }

    /// The visor's check of its text.
    [HarmonyPatch(typeof(PlayerVisor), "SafetyCheckVisorText")]
    internal static class FaceVisorPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            => FaceText.ReplaceThree(code, "visor check");
    }
}
