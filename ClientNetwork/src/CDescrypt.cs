using System;

namespace ClientNetwork
{
	public class CDescrypt : IDescrypt
	{
		private byte[]		_process_key;
		private byte[]		_sync_key;

		public const int KEY_SIZE = 4;
		public const int CRC_SIZE = 4;
		public const int ENCRYPT_INFO_SIZE = (KEY_SIZE + CRC_SIZE); //key + crc

		public CDescrypt()
		{
			_process_key			= new byte[KEY_SIZE];
			_sync_key				= new byte[KEY_SIZE];
		}
		public void init()
		{
			for (int i = 0; i < KEY_SIZE; i++)
			{
				_process_key[i]	= 0;
				_sync_key[i]	= 0;
			}
		}
		public int get_hash_value(byte[] buffer, int buffer_start_pos, int buffer_size)
		{
			uint			mask = 378551;
			uint			seed = 63689;
			uint			hash = 0;

			for (uint i = 0; i < buffer_size; i++)
			{
				hash = hash * seed + buffer[buffer_start_pos + i];
				seed *= mask;
			}
			return (int)hash;
		}
		/// <summary>
		///  encrypted data template(key : 4byte, default = 0, crc : 4byte, data[...])
		/// </summary>
		/// <param decryptData="encrypted_data"> source bytes</param>
		/// <param decryptData="encrypted_start_pos"> encrypted_data's steart position</param>
		/// <param decryptData="encrypted_size"> size of encrypted data</param>
		/// <param decryptData="data"> decrypted data return pointer</param>
		/// <param decryptData="data_start_pos"> start position of copy to return decrypted data</param>
		/// <param decryptData="data_size"> size of decrypted data</param>
		/// <returns>when return true then decrypte to success</returns>
		unsafe public bool decrypt(byte[] encrypted_data, int encrypted_start_pos, int encrypted_size, byte[] data, int data_start_pos, out int data_size) // 동기화 되지 않은 상태.
		{
			int		crc_sum = 0;

			// decrypt the key
			for (int i = 0; i < KEY_SIZE; i++)
			{
				_process_key[i]	= (byte)(encrypted_data[encrypted_start_pos + i] ^ _sync_key[i]);
			}

			System.Buffer.BlockCopy(		encrypted_data,
											encrypted_start_pos,
											_sync_key,
											0,
											KEY_SIZE);

			fixed (byte *low_buffer = &encrypted_data[encrypted_start_pos + KEY_SIZE])
			{
				crc_sum = *(int*)low_buffer;
			}
			// no encryption
			if (crc_sum == get_hash_value(encrypted_data, encrypted_start_pos + ENCRYPT_INFO_SIZE, encrypted_size - ENCRYPT_INFO_SIZE)) 
			{
				data_size = encrypted_size;
				return true;
			}

			// decrypt the data
			for (int i = ENCRYPT_INFO_SIZE; i < encrypted_size; i++)
			{
				data[encrypted_start_pos + i] = (byte)(encrypted_data[encrypted_start_pos + i] ^ _process_key[i % KEY_SIZE]);
			}//for

			// crc check
			if (crc_sum != get_hash_value(data, encrypted_start_pos + ENCRYPT_INFO_SIZE, encrypted_size - ENCRYPT_INFO_SIZE))
			{
				data_size = 0;
				return false;
			}

			data_size = encrypted_size;
			return true;
		}

	}
}
