namespace GarraNor
{
	public class ProviderInfo
	{
		private string _provider;

		private string _accountSize;

		private string _accountName;

		/// <summary>
		/// Values are stored unchecked, and the setters are private, so an instance never changes
		/// after construction.
		/// </summary>
		public ProviderInfo(string provider, string accountSize, string accountName)
		{
			this.SetProvider(provider);
			this.SetAccountSize(accountSize);
			this.SetAccountName(accountName);
		}

		public string Provider
		{
			get
			{
				return this._provider;
			}
		}

		private void SetProvider(string value)
		{
			this._provider = value;
		}

		public string AccountSize
		{
			get
			{
				return this._accountSize;
			}
		}

		private void SetAccountSize(string value)
		{
			this._accountSize = value;
		}

		public string AccountName
		{
			get
			{
				return this._accountName;
			}
		}

		private void SetAccountName(string value)
		{
			this._accountName = value;
		}

		/// <summary>
		/// Returns a pack URI for a logo in the PriroLor assembly. The string == is case-sensitive,
		/// so a name that differs only in case, or a null one, gets null.
		/// </summary>
		public string ImageSource
		{
			get
			{
				if (this.Provider == StorageProvider.Google.Name)
				{
					return "/PriroLor;component/Images/Configuration/google.png";
				}
				else if (this.Provider == StorageProvider.DropBox.Name)
				{
					return "/PriroLor;component/Images/Configuration/dropbox.png";
				}
				else if (this.Provider == StorageProvider.BoxNet.Name)
				{
					return "/PriroLor;component/Images/Configuration/boxdotnet.png";
				}
				else
				{
					return null;
				}
			}
		}
	}
}
