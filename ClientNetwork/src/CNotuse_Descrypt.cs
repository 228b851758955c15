namespace ClientNetwork
{
	public class CNotuse_Descrypt : IDescrypt
	{
		#region IDescrypt Members

		public void init()
		{
		}

		public int get_hash_value(byte[] buffer, int buffer_start_pos, int buffer_size)
		{
			return 0;
		}
		/// <summary>
		///  decrypt template method(key : 4byte, default = 0, crc : 4byte)
		/// </summary>
		/// <param decryptData="encrypted_data"> source bytes</param>
		/// <param decryptData="encrypted_start_pos"> encrypted_data's steart position </param>
		/// <param decryptData="encrypted_size"> size of encrypted data</param>
		/// <param decryptData="data"> decrypted data return pointer</param>
		/// <param decryptData="data_start_pos"> start position of copy to return decrypted data</param>
		/// <param decryptData="data_size"> size of decrypted data</param>
		/// <returns>when return true then decrypte to success</returns>
		public bool decrypt(byte[] encrypted_data, int encrypted_start_pos, int encrypted_size, byte[] data, int data_start_pos, out int data_size)
		{
			data = encrypted_data;
			data_size = encrypted_size;
			return true;
		}
		#endregion

	}
}
