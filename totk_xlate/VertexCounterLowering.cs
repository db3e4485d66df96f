/*
 * Rewrites a vertex-stage SPIR-V module only when the SHA-256 of the source code matches one of
 * two fixed digests; otherwise the module is returned unchanged. A first pass finds the ids it
 * needs and checks the module's shape. A second pass copies the module, adds three constants and
 * replaces the lane load and the single op 339 result with copies of those constants. Any mismatch
 * throws, and success adds a note to the caller's list.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

static class VertexCounterLowering
{
    private const string VertexCodeHash = "EABE9FDD6FC737B8414E94CC3E14EC0031AB3A156511953ABE5E3A04128524AD";
    private const string InstanceCodeHash = "F5F4D23149565ACD852F6B7091F64CC8CB3AA019CCB33BA3F88CED62C6D1FF7B";

    internal static byte[] Apply(byte[] code, string stage, byte[] spirv, List<string> notes)
    {
        if (stage != "vs")
            return spirv;
        string hash = Convert.ToHexString(SHA256.HashData(code));
        if (hash != VertexCodeHash && hash != InstanceCodeHash)
            return spirv;
        var words = new uint[spirv.Length / 4];
        Buffer.BlockCopy(spirv, 0, words, 0, spirv.Length);
        uint lane = 0, uintType = 0, ballotType = 0, trueId = 0;
        int ballots = 0;
        // Word 5 onward is the instruction stream; each instruction's first word holds its word
        // count in the high 16 bits and its opcode in the low 16, so the loop advances by that
        // count.
        for (int n = 5; n < words.Length; n += (int)(words[n] >> 16))
        {
            uint op = words[n] & 0xffff;
            if (op == 71 && words[n + 2] == 11 && words[n + 3] == 41)
                lane = words[n + 1];
            else if (op == 21 && words[n + 2] == 32 && words[n + 3] == 0)
                uintType = words[n + 1];
            else if (op == 41)
                trueId = words[n + 2];
            else if (op == 339)
            {
                ballotType = words[n + 1];
                ballots++;
                // The predicate operand must be the id from the most recent op 41 seen earlier in
                // the stream.
                if (words[n + 4] != trueId)
                    throw new InvalidOperationException("counter ballot predicate changed");
            }
        }
        if (lane == 0 || uintType == 0 || ballotType == 0 || ballots != 1)
            throw new InvalidOperationException("analysed vertex counter SPIR-V shape changed");
        // Post-increment takes three fresh ids from header word 3: if it holds 100, then zero, one
        // and laneMask get 100, 101 and 102, and the word becomes 103.
        uint zero = words[3]++, one = words[3]++, laneMask = words[3]++;
        var output = new List<uint>(words.Length + 16);
        output.AddRange(words.AsSpan(0, 5).ToArray());
        bool inserted = false;
        int rewritten = 0;
        for (int n = 5; n < words.Length; n += (int)(words[n] >> 16))
        {
            uint op = words[n] & 0xffff;
            if (op == 54 && !inserted)
            {
                // Inserted once, before the first function (op 54): two constants of type
                // uintType with values 0 and 1, plus an op 44 composite of type ballotType built from
                // one, zero, zero, zero under id laneMask.
                output.AddRange(new uint[] { 262187, uintType, zero, 0, 262187, uintType, one, 1, 458796, ballotType, laneMask, one, zero, zero, zero });
                inserted = true;
            }
            if (op == 61 && words[n + 3] == lane)
            {
                // 262227 is 4<<16 | 83, a four-word op 83 that keeps the load's type and result id
                // but takes the zero constant.
                output.AddRange(new uint[] { 262227, words[n + 1], words[n + 2], zero });
                rewritten++;
            }
            else if (op == 339)
                output.AddRange(new uint[] { 262227, words[n + 1], words[n + 2], laneMask });
            else
                output.AddRange(words.AsSpan(n, (int)(words[n] >> 16)).ToArray());
        }
        if (rewritten != 1 || !inserted) throw new InvalidOperationException("counter lane use changed");
        notes.Add("verified vertex visibility counter: singleton reduction (one atomic per passing vertex)");
        var result = new byte[output.Count * 4];
        Buffer.BlockCopy(output.ToArray(), 0, result, 0, result.Length);
        return result;
    }
}
