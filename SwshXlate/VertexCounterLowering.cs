/*
 * Rewrites a vertex shader's SPIR-V so its one subgroup ballot acts as if each invocation were
 * alone in its subgroup. This happens only when the stage is "vs" and the SHA-256 of the code
 * bytes matches a fixed hash; otherwise the input array comes back unchanged. A first pass finds
 * the IDs it needs and rejects modules of unexpected shape. A second pass copies every
 * instruction, adds three constants, and swaps the lane-id load and the ballot for copies of those
 * constants.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

static class VertexCounterLowering
{
    /// <summary>
    /// Uppercase hex, because Convert.ToHexString emits uppercase and the comparison is exact.
    /// </summary>
    const string InstanceCodeHash =
        "F5F4D23149565ACD852F6B7091F64CC8CB3AA019CCB33BA3F88CED62C6D1FF7B";

    const uint OpTypeInt = 21, OpConstantTrue = 41, OpConstant = 43, OpConstantComposite = 44,
        OpFunction = 54, OpLoad = 61, OpDecorate = 71, OpCopyObject = 83, OpGroupNonUniformBallot = 339;
    const uint DecorationBuiltIn = 11, BuiltInSubgroupLocalInvocationId = 41;

    internal static byte[] Apply(byte[] code, string stage, byte[] spirv, List<string> notes)
    {
        if (stage != "vs"
            || Convert.ToHexString(SHA256.HashData(code)) != InstanceCodeHash)
        {
            return spirv;
        }

        // The byte length must be a multiple of 4, or BlockCopy throws because spv holds only the
        // truncated word count.
        var spv = new uint[spirv.Length / 4];
        Buffer.BlockCopy(spirv, 0, spv, 0, spirv.Length);
        uint lane = 0, uint_ty = 0, ballotType = 0, true_id = 0; int ballots = 0, lane_loads = 0;
        // Skips the 5-word header; each instruction's first word carries its word count in the
        // high 16 bits and its opcode in the low 16.
        for (int i = 5; i < spv.Length; i += (int)(spv[i] >> 16))
        {
            uint op = spv[i] & 0xffff;
            if (op == OpDecorate && spv[i + 2] == DecorationBuiltIn && spv[i + 3] == BuiltInSubgroupLocalInvocationId)
                lane = spv[i + 1];
            if (op == OpTypeInt && spv[i + 2] == 32 && spv[i + 3] == 0)
                uint_ty = spv[i + 1];
            if (op == OpConstantTrue)
                true_id = spv[i + 2];
            if (op == OpGroupNonUniformBallot)
            {
                ballotType = spv[i + 1]; ballots++;
                // The predicate is the fourth operand after result type, result id and scope; it
                // must be the true constant found earlier.
                if (spv[i + 4] != true_id) throw new InvalidOperationException(
                    "visibility counter: ballot predicate changed");
            }
        }
        // Exactly one ballot is accepted, so laneMask replaces a single known result.
        if (lane == 0 || uint_ty == 0 || ballotType == 0 || ballots != 1)
            throw new InvalidOperationException("visibility counter: SPIR-V shape changed");

        // Bumps the module ID bound (header word 3) once per new result ID, so zero, one and laneMask
        // never collide with existing IDs; each post-increment returns the old bound as the new
        // ID.
        uint zero = spv[3]++, one = spv[3]++, laneMask = spv[3]++;
        var ops = new List<uint>(spv.Length + 16);
        // Copies the header as is, including the bound already raised above.
        ops.AddRange(spv.AsSpan(0, 5).ToArray());
        bool injected = false;
        for (int i = 5; i < spv.Length; i += (int)(spv[i] >> 16))
        {
            uint op = spv[i] & 0xffff;
            if (op == OpFunction && !injected)
            {
                // Constants must sit before the first OpFunction, since SPIR-V requires global
                // declarations ahead of function bodies; laneMask is (1,0,0,0) of the ballot's vector
                // type.
                ops.AddRange(new uint[] { (4u << 16) | OpConstant, uint_ty, zero, 0,
                    (4u << 16) | OpConstant, uint_ty, one, 1,
                    (7u << 16) | OpConstantComposite, ballotType, laneMask, one, zero, zero, zero });
                injected = true;
            }
            // OpLoad has operands result type, result id and pointer; the load becomes a copy of
            // constant zero with the same result id, so later uses see lane 0.
            if (op == OpLoad && spv[i + 3] == lane)
            {
                ops.AddRange(new uint[] { (4u << 16) | OpCopyObject, spv[i + 1], spv[i + 2], zero });
                lane_loads++;
            }
            else if (op == OpGroupNonUniformBallot)
                ops.AddRange(new uint[] { (4u << 16) | OpCopyObject, spv[i + 1], spv[i + 2], laneMask });
            else
                ops.AddRange(spv.AsSpan(i, (int)(spv[i] >> 16)).ToArray());
        }
        // Exactly one lane-id load must have been replaced.
        if (lane_loads != 1 || !injected)
            throw new InvalidOperationException("visibility counter: lane id use changed");

        notes.Add("visibility counter lowered to singleton groups (one atomic add per passing vertex)");
        var output = new byte[ops.Count * 4];
        Buffer.BlockCopy(ops.ToArray(), 0, output, 0, output.Length);
        return output;
    }
}
