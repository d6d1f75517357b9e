using System;
using System.IO;
using System.Reflection;

internal class ResourceArrays
{
	private delegate string StringProvider();

	public static int GetInt(int index)
	{
		return ResourceData.Instance.Ints[index];
	}

	public static long GetLong(int index)
	{
		return ResourceData.Instance.Longs[index];
	}

	public static float GetFloat(int index)
	{
		return ResourceData.Instance.Floats[index];
	}

	public static double GetDouble(int index)
	{
		return ResourceData.Instance.Doubles[index];
	}

	public static Array FromBytes(byte[] data)
	{
		Stream stream = j.cc(new MemoryStream(data));
		try
		{
			return ResourceData.ReadArray(stream);
		}
		finally
		{
			if (stream != null)
			{
				((IDisposable)stream).Dispose();
			}
		}
	}

	public static string TextFromChars()
	{
		char[] obj = "".ToCharArray();
		int num = obj.Length;
		while (--num >= 0)
		{
			obj[num] = (char)(obj[num] ^ 0x55);
		}
		return new string(obj);
	}

	private sealed class ResourceData
	{
		private static readonly StringProvider ResourceNameProvider;
		public static readonly ResourceData Instance;
		internal int[] Ints;
		internal long[] Longs;
		internal float[] Floats;
		internal double[] Doubles;

		static ResourceData()
		{
			ResourceNameProvider = new StringProvider(TextFromChars);
			Instance = new ResourceData();
		}

		private ResourceData()
		{
			Stream stream = j.cc(Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceNameProvider()));
			ReadArrays(stream);
		}

		private void ReadArrays(Stream input)
		{
			BinaryReader binaryReader = new BinaryReader(input);

			int num = binaryReader.ReadInt32() ^ 0x7E125A00;
			if (num > 0)
			{
				Ints = new int[num];
				while (--num >= 0)
				{
					Ints[num] = binaryReader.ReadInt32() ^ 1264041613;
				}
			}

			num = binaryReader.ReadInt32() ^ 1613221347;
			if (num > 0)
			{
				Longs = new long[num];
				while (--num >= 0)
				{
					Longs[num] = binaryReader.ReadInt64() ^ 574103018L;
				}
			}

			num = binaryReader.ReadInt32() ^ 782787166;
			if (num > 0)
			{
				Floats = new float[num];
				while (--num >= 0)
				{
					Floats[num] = binaryReader.ReadSingle();
				}
			}

			num = binaryReader.ReadInt32() ^ 0x136ADCC3;
			if (num > 0)
			{
				Doubles = new double[num];
				while (--num >= 0)
				{
					Doubles[num] = binaryReader.ReadDouble();
				}
			}
		}

		internal static Array ReadArray(Stream input)
		{
			BinaryReader binaryReader = new BinaryReader(input);
			int num = binaryReader.ReadInt32() ^ 500136231;
			string type = binaryReader.ReadString();
			byte kind = binaryReader.ReadByte();
			if (kind == 1)
			{
				byte[] array = new byte[num];
				binaryReader.Read(array, 0, num);
				return array;
			}
			if (kind == 2)
			{
				return binaryReader.ReadChars(num);
			}
			Array array2 = Array.CreateInstance(Type.GetType(type, throwOnError: true), num);
			FillArray(kind, array2, num, binaryReader);
			return array2;
		}

		private static void FillArray(byte kind, Array array, int count, BinaryReader reader)
		{
			for (int num = 0; num < count; num++)
			{
				object obj;
				switch (kind)
				{
				case 3:
					obj = reader.ReadBoolean();
					break;
				case 4:
					obj = reader.ReadDouble();
					break;
				case 5:
					obj = reader.ReadInt16();
					break;
				case 6:
					obj = reader.ReadInt32();
					break;
				case 7:
					obj = reader.ReadInt64();
					break;
				case 8:
					obj = reader.ReadSByte();
					break;
				case 9:
					obj = reader.ReadSingle();
					break;
				case 10:
					obj = reader.ReadUInt16();
					break;
				case 11:
					obj = reader.ReadUInt32();
					break;
				case 12:
					obj = reader.ReadUInt64();
					break;
				case 13:
					obj = reader.ReadDecimal();
					break;
				default:
					throw new InvalidOperationException();
				}
				array.SetValue(obj, num);
			}
		}
	}
}
