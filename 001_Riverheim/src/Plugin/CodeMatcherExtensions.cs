/*
 * Extends HarmonyLib's CodeMatcher to find fixed IL patterns in methods that write or read
 * ZPackage data and construct World objects, so that a transpiler can insert code at those points.
 * Each Advance method matches forward, leaves the cursor just after the match and, where needed,
 * returns a CodeInstruction that reloads a value the original code stored. Most of them throw
 * InvalidOperationException when the pattern is absent. All calls move one shared cursor, so each
 * search starts where the previous one stopped, and calls must follow the order of the patterns in
 * the target method.
 */
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Riverheim.Configuration;
using UnityEngine;

namespace Riverheim.Plugin {
    internal static class CodeMatcherExtensions {
        /// <summary>
        /// Turns a local-variable store into a load of the same slot. It keeps the short forms and
        /// carries over the operand of stloc.s and stloc, so inserted code can read back the value
        /// the matched instruction stored. Any other opcode throws.
        /// </summary>
        private static CodeInstruction MatchStoreWithLoad(CodeInstruction instruction) {
            if (instruction.opcode == OpCodes.Stloc_0) {
                return new CodeInstruction(OpCodes.Ldloc_0);
            }

            if (instruction.opcode == OpCodes.Stloc_1) {
                return new CodeInstruction(OpCodes.Ldloc_1);
            }

            if (instruction.opcode == OpCodes.Stloc_2) {
                return new CodeInstruction(OpCodes.Ldloc_2);
            }

            if (instruction.opcode == OpCodes.Stloc_3) {
                return new CodeInstruction(OpCodes.Ldloc_3);
            }

            if (instruction.opcode == OpCodes.Stloc_S) {
                return new CodeInstruction(OpCodes.Ldloc_S, instruction.operand);
            }

            if (instruction.opcode == OpCodes.Stloc) {
                return new CodeInstruction(OpCodes.Ldloc, instruction.operand);
            }

            throw new System.InvalidOperationException($"Not a store instruction: {instruction.opcode}");
        }

        /// <summary>
        /// Returns the matcher unchanged, so it can sit in a call chain as a no-op.
        /// </summary>
        public static CodeMatcher DebugLog(this CodeMatcher matcher) {
            return matcher;
        }

        public static CodeMatcher AdvanceToAfterZPackageConstructor(this CodeMatcher matcher, out CodeInstruction ld_ZPackage) {
            // Matches newobj of ZPackage directly followed by a store to a local. MatchEndForward
            // leaves the cursor on that store; it is converted into the load returned in
            // ld_ZPackage, and the cursor then steps past it.
            matcher.MatchEndForward(
                new CodeMatch(instruction => instruction.opcode == OpCodes.Newobj && ((ConstructorInfo)instruction.operand).DeclaringType == typeof(ZPackage)),
                new CodeMatch(instruction => instruction.IsStloc()));

            if (matcher.IsInvalid) {
                throw new System.InvalidOperationException("Error patching, unable to find zPackage instancing");
            }

            ld_ZPackage = MatchStoreWithLoad(matcher.Instruction);
            return matcher.Advance(1);
        }

        public static CodeMatcher AdvanceToAfterWorldVersionWrite(this CodeMatcher matcher, out CodeInstruction ld_World) {
            // The returned load is ldarg.0, the method's first argument, not a value found in the
            // matched code. The search targets the first callvirt of ZPackage.Write whose first
            // parameter is int.
            ld_World = new CodeInstruction(OpCodes.Ldarg_0);
            matcher.MatchEndForward(
                new CodeMatch(instruction => instruction.opcode == OpCodes.Callvirt && ((MethodInfo)instruction.operand).DeclaringType == typeof(ZPackage) && ((MethodInfo)instruction.operand).Name == "Write" && ((MethodInfo)instruction.operand).GetParameters()[0].ParameterType == typeof(int)));
            return matcher.Advance(1);
        }

        /// <summary>
        /// Matches a call or callvirt of a ZPackage method by name. With argument set, the method
        /// must have exactly one parameter of that type; otherwise it must have none.
        /// </summary>
        private static bool IsZPackageCall(CodeInstruction instruction, string name, System.Type argument = null) {
            if (instruction.opcode != OpCodes.Call && instruction.opcode != OpCodes.Callvirt) {
                return false;
            }

            if (instruction.operand is not MethodInfo method) {
                return false;
            }
            if (method.DeclaringType != typeof(ZPackage)) {
                return false;
            }
            if (method.Name != name) {
                return false;
            }
            var parameters = method.GetParameters();
            if (argument != null) {
                return parameters.Length == 1 && parameters[0].ParameterType == argument;
            }
            return parameters.Length == 0;
        }

        /// <summary>
        /// True only for the given opcode on m_worldGenVersion declared by the top-level World
        /// type. Inside Riverheim, a bare World would bind to the Riverheim.World namespace, hence
        /// global::.
        /// </summary>
        private static bool IsWorldGenVersionAccess(CodeInstruction instruction, OpCode opcode) {
            if (instruction.opcode != opcode) {
                return false;
            }
            if (instruction.operand is FieldInfo { DeclaringType: var type, Name: var name }) {
                if (type != typeof(global::World)) {
                    return false;
                }
                return name == "m_worldGenVersion";
            }

            return false;
        }

        public static CodeMatcher AdvanceToAfterWorldGenVersionWrite(this CodeMatcher matcher) {
            // The field load must be immediately followed by the Write(int) call, so the version
            // is written straight from the field. The cursor ends just after the write.
            matcher.MatchEndForward(
                new CodeMatch(instruction => IsWorldGenVersionAccess(instruction, OpCodes.Ldfld)), 
                new CodeMatch(instruction => IsZPackageCall(instruction, "Write", typeof(int))));
            if (matcher.IsInvalid) {
                throw new System.InvalidOperationException("Error patching, unable to find world gen version write");
            }

            return matcher.Advance(1);
        }

        public static CodeMatcher AdvanceToAfterWorldGenVersionRead(this CodeMatcher matcher) {
            // Mirrors the write search: ReadInt immediately followed by the store into
            // m_worldGenVersion, leaving the cursor after the store.
            matcher.MatchEndForward(
                new CodeMatch(instruction => IsZPackageCall(instruction, "ReadInt")), 
                new CodeMatch(instruction => IsWorldGenVersionAccess(instruction, OpCodes.Stfld)));
            if (matcher.IsInvalid) {
                throw new System.InvalidOperationException("Error patching, unable to find world gen version read");
            }

            return matcher.Advance(1);
        }

        public static CodeMatcher MatchBadVersionWorldConstructor(this CodeMatcher matcher, out Label label) {
            // Matches any argument load, the int constant 1 in any of its three encodings, and
            // newobj World(SaveWithBackups, SaveDataError). MatchStartForward leaves the cursor on
            // the argument load, and the label is attached there so inserted code can branch into
            // this construction sequence.
            matcher.MatchStartForward(
                new CodeMatch(instruction => instruction.IsLdarg()),
                new CodeMatch(instruction => instruction.opcode == OpCodes.Ldc_I4_1 || instruction.Is(OpCodes.Ldc_I4, 1) || instruction.Is(OpCodes.Ldc_I4_S, 1)),
                new CodeMatch(instruction => {
                    if (instruction.opcode != OpCodes.Newobj) {
                        return false;
                    }
                    var ctor = (ConstructorInfo)instruction.operand;
                    if (ctor.DeclaringType != typeof(global::World)) {
                        return false;
                    }

                    var parameters = ctor.GetParameters();
                    if (parameters.Length != 2) {
                        return false;
                    }
                    return parameters[0].ParameterType == typeof(SaveWithBackups) &&
                           parameters[1].ParameterType == typeof(global::World.SaveDataError);
                })
            );

            if (matcher.IsInvalid) {
                throw new System.InvalidOperationException("Error patching, unable to find World instancing");
            }

            matcher.CreateLabel(out label);
            return matcher;
        }

        public static CodeMatcher AdvanceToAfterDefaultWorldConstructor(this CodeMatcher matcher, out CodeInstruction ld_World) {
            // Finds the parameterless World constructor followed by a store to a local, returns
            // the load of that local and moves past the store.
            matcher.MatchEndForward( 
                new CodeMatch(instruction => {
                    if (instruction.opcode != OpCodes.Newobj) {
                        return false;
                    }
                    var ctor = (ConstructorInfo)instruction.operand;
                    if (ctor.DeclaringType != typeof(global::World)) {
                        return false;
                    }
                    return ctor.GetParameters().Length == 0;
                }),
                new CodeMatch(instruction => instruction.IsStloc()));
            ld_World = MatchStoreWithLoad(matcher.Instruction);
            return matcher.Advance(1);
        }
    }
}
