using System;

/// <summary>
/// LZF block compression (the liblzf format): a control byte below 32 starts a run of control+1 literal bytes;
/// any other control byte is a back reference, its top three bits the length minus 2 (7 meaning a further length
/// byte follows), its low five bits and the next byte the distance minus 1. Both directions write from offset 0
/// of the output; the fifth argument is the output's capacity, and 0 is returned when the result does not fit.
/// </summary>
internal sealed partial class LzfCodec : ITransformBlock
{
  private const int HashLog = 14;
  private const int MaxLiteral = 1 << 5;
  private const int MaxOffset = 1 << 13;
  private const int MaxReference = (1 << 8) + (1 << 3);

  // Last position (plus one) at which each hashed three-byte sequence was seen.
  readonly ulong[] _buffer = new ulong[16384];

  public LzfCodec() { }

  // Hash of the three bytes in the low 24 bits of hval.
  private static uint Slot(uint hval)
  {
    return (((hval ^ (hval << 5)) >> (24 - HashLog)) - hval * 5) & ((1u << HashLog) - 1);
  }

  public int TransformBlock(byte[] input, int inputOffset, int inputCount, byte[] output, int outputCapacity)
  {
    Array.Clear(_buffer, 0, _buffer.Length);
    int inputEnd = inputOffset + inputCount;
    int ip = inputOffset;
    int op = 1;
    int literal = 0;
    uint hval = inputCount >= 2 ? (uint)((input[ip] << 8) | input[ip + 1]) : 0;

    while (ip < inputEnd - 2)
    {
      hval = (hval << 8) | input[ip + 2];
      uint slot = Slot(hval);
      int reference = (int)_buffer[slot] - 1;
      _buffer[slot] = (ulong)(ip + 1);
      int distance = ip - reference - 1;

      if (reference >= inputOffset && distance < MaxOffset
          && input[reference] == input[ip] && input[reference + 1] == input[ip + 1] && input[reference + 2] == input[ip + 2])
      {
        int length = 2;
        int maxLength = Math.Min(inputEnd - ip - length, MaxReference);
        // Room for the closing control byte of a literal run and up to three reference bytes.
        if (op + 3 + 1 >= outputCapacity)
          return 0;
        do
          length++;
        while (length < maxLength && input[reference + length] == input[ip + length]);

        if (literal > 0)
        {
          output[op - literal - 1] = (byte)(literal - 1);
          literal = 0;
        }
        else
        {
          op--;
        }
        length -= 2;
        if (length < 7)
        {
          output[op++] = (byte)((distance >> 8) + (length << 5));
        }
        else
        {
          output[op++] = (byte)((distance >> 8) + (7 << 5));
          output[op++] = (byte)(length - 7);
        }
        output[op++] = (byte)distance;
        op++;
        ip += length + 2;

        if (ip < inputEnd - 2)
        {
          hval = (uint)((input[ip - 2] << 8) | input[ip - 1]);
          for (int p = ip - 2; p < ip; p++)
          {
            hval = (hval << 8) | input[p + 2];
            _buffer[Slot(hval)] = (ulong)(p + 1);
          }
          hval = (uint)((input[ip] << 8) | input[ip + 1]);
        }
      }
      else
      {
        if (op >= outputCapacity)
          return 0;
        literal++;
        output[op++] = input[ip++];
        if (literal == MaxLiteral)
        {
          output[op - literal - 1] = (byte)(literal - 1);
          literal = 0;
          op++;
        }
      }
    }

    while (ip < inputEnd)
    {
      if (op >= outputCapacity)
        return 0;
      literal++;
      output[op++] = input[ip++];
      if (literal == MaxLiteral)
      {
        output[op - literal - 1] = (byte)(literal - 1);
        literal = 0;
        op++;
      }
    }

    // Close the last literal run, or drop the control byte reserved for a run that never started.
    if (literal > 0)
      output[op - literal - 1] = (byte)(literal - 1);
    else
      op--;
    return op;
  }

  public int TransformFinalBlock(byte[] input, int inputOffset, int inputCount, byte[] output, int outputCapacity)
  {
    int ip = inputOffset;
    int inputEnd = inputOffset + inputCount;
    int op = 0;

    while (ip < inputEnd)
    {
      int control = input[ip++];
      if (control < MaxLiteral)
      {
        control++;
        if (op + control > outputCapacity || ip + control > inputEnd)
          return 0;
        Buffer.BlockCopy(input, ip, output, op, control);
        ip += control;
        op += control;
      }
      else
      {
        int length = control >> 5;
        if (length == 7)
        {
          if (ip >= inputEnd)
            return 0;
          length += input[ip++];
        }
        if (ip >= inputEnd)
          return 0;
        int reference = op - ((control & 0x1f) << 8) - input[ip++] - 1;
        length += 2;
        if (op + length > outputCapacity)
          return 0;
        if (reference < 0)
          throw new InvalidFrameException();
        // Byte by byte: a reference may overlap the bytes it produces.
        for (int i = 0; i < length; i++)
          output[op++] = output[reference++];
      }
    }
    return op;
  }
}
