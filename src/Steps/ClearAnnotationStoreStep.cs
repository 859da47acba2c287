namespace AlreTro.Steps
{
	/// <summary>
	/// The link starts from an empty annotation store.
	/// </summary>
	public class ClearAnnotationStoreStep : BaseUnityStep
	{
		protected override void Process()
		{
			Annotations.Clear();
		}
	}
}
