// Stand-in for the chart packet types of the maker's solution-monitoring component, which can't be had here:
// plain data classes with only the members that MapdlSolver uses.
using System.Collections.Generic;

namespace Melmedex.SolutionMonitoring.ChartPackets
{
	/// <summary>
	/// Describes a chart: its trackers and the data sets that plot them.
	/// </summary>
	public class InitialDataPacket
	{
		public string Solver { get; set; }
		public double Version { get; set; }
		public int PrimaryTrackerId { get; set; }
		public InitialDataPacketContext Context { get; set; }
		public int NumberOfPostRecords { get; set; }
		public int Id { get; set; }
		public List<ChartDataSet> ChartDataSets { get; set; }
		public List<TrackerInstance> TrackerInstances { get; set; }
	}

	/// <summary>
	/// The kind of solution an initial packet describes.
	/// </summary>
	public enum InitialDataPacketContext
	{
		ActiveSolution
	}

	/// <summary>
	/// A named set of data sets plotted on one chart.
	/// </summary>
	public class ChartDataSet
	{
		public string Identifier { get; set; }
		public int PrimaryTrackerId { get; set; }
		public List<DataSet> DataSets { get; set; }
	}

	/// <summary>
	/// The data set of one tracker.
	/// </summary>
	public class DataSet
	{
		public int Id { get; set; }
	}

	/// <summary>
	/// A tracked quantity, by its id and UI name.
	/// </summary>
	public class TrackerInstance
	{
		public int Id { get; set; }
		public string Name { get; set; }
	}

	/// <summary>
	/// One or more rows of tracker values for a chart.
	/// </summary>
	public class DataPacket
	{
		public int Id { get; set; }
		public string Solver { get; set; }
		public double Version { get; set; }
		public List<List<DataPacketPair>> Data { get; set; }
	}

	/// <summary>
	/// A tracker's value in a row.
	/// </summary>
	public class DataPacketPair
	{
		public int Id { get; set; }
		public double? Value { get; set; }
	}
}
