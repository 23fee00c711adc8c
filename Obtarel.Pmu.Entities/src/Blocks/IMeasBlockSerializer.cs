namespace Obtarel.Pmu.Entities.Blocks
{
	/// <summary>
	/// Interface for the odd way of serializing data to blob (compression, various validity checking, etc)
	/// This interface should allow independent implementation of meas block serializer, currently supporting only one specific implementation.
	/// If time goes by and a hi-speed version is needed, it should simply implement this interface and then hang it on the MeasBlock in Pmu.Entities.Blocks
	/// </summary>
	public interface IMeasBlockSerializer<T>
	{
		/// <summary>
		/// Write and Read must be inverses for the same block.
		/// </summary>
		void Write(MeasBlock block, T[] data);
		T[] Read(MeasBlock block);
	}

	/// <summary>
	/// Timing of a block. Its span is NumberOfSamples / SamplesPerSecond seconds, e.g. 500 samples
	/// at 50 per second cover 10 s.
	/// </summary>
	public interface IMeasBlockTimestamp
	{
		long Timestamp { get; }
		int  SamplesPerSecond { get; }
		int  NumberOfSamples { get; }
	}
}
