using System;

namespace _fenlaVik
{
	/// <summary>
	/// Containers in which specimens are held
	/// </summary>
	public enum ContainerTypes
	{
		/// <summary>
		/// Tissue cassette in which specimens are transported to the lab
		/// </summary>
		Tissuecassette = 434464009,
		/// <summary>
		/// Tissue microarray cassette in which specimens are transported to the lab
		/// </summary>
		Tissuemicroarraycassette = 434708008,
		/// <summary>
		/// Specimen vial
		/// </summary>
		Specimenvial = 434746001,
		/// <summary>
		/// Microscope slide on which tissue specimens are mounted for microscopic evaluation
		/// </summary>
		Microscopeslide = 433466003,
		/// <summary>
		/// Container used for specimen storage
		/// </summary>
		Specimencontainer = 434711009,
		/// <summary>
		/// Microscopic grid with which a section is mounted
		/// </summary>
		Electronmicroscopygrid = 434533009,
		/// <summary>
		/// Formerly used container in which samples are often embedded for examination by electron microscopy
		/// </summary>
		Specimenwell = 434822004
	}

	enum ContinuitiesofContent
	{
		Undefined,
		SEPARATE,
		CONTINUOUS
	}

	public enum DerivedPixelTypes
	{
		NONE,
		RESAMPLED
	}

	public enum Errors
	{
		DatasetContentError,
		FileNameSettingsError,
		OpticalPathDataInconsistencyError,
		RedundantDataError,
		DimensionDataInconsistencyError
	}

	/// <summary>
	/// Flags, so one value can mark several explicit dimensions at once.
	/// </summary>
	[Flags]
	public enum ExplicitDimensions
	{
		None = 0b0,
		PixelColCoord = 0b1,
		PixelRowCoord = 0b10,
		ZCoord = 0b100,
		ZStack = 0b1000,
		Hamamatsu = 0b10000,
		OpticalpathChannel = 0b100000,
		ZoomLevel = 0b1000000,
	}

	enum GraphicTypes
	{
		Undefined,
		POINT,
		MULTIPOINT,
		POLYLINE,
		CIRCLE,
		ELLIPSE
	}

	public enum GraphicType
	{
		Undefined,
		POINT,
		POLYLINE,
		POLYGON,
		ELLIPSE,
		RECTANGLE,
		TMA
	}

	/// <summary>
	/// Server Focusing mode defines how the main DICOM image is created. 
	/// AUTO - Server uses its predefined algorithm in defining the appropriate Z plane for each pixel. 
	/// MANUAL - Client software will use the main image and all its ZPlanes and perform the defocusing.
	/// </summary>
	public enum FocusMethods
	{
		/// <summary>
		/// Server Will handle the focusing method.
		/// </summary>
		AUTO,
		/// <summary>
		/// Client should supports selecting ZStack frames, as the focusing method is manual.
		/// </summary>
		MANUAL
	}



	/// <summary>
	/// Defining Miscroscope Image Flavor based on DICOM standard
	/// </summary>
	enum ImageFlavorTypes
	{
		LABEL,
		OVERVIEW,
		THUMBNAIL,
		REGIONLOCALIZER,
		LOCALIZER,
		VOLUME
	}

	public enum ImageOriginTypes
	{
		ORIGINAL,
		DERIVED
	}

	enum MeasurementUnits
	{
		Undefined,
		deg,
		one,
		mm,
		um,
		um2
	}

	/// <summary>
	/// Represents microscopy illumination methods.
	/// </summary>
	public enum MicroscopyIlluminationMethods
	{
		/// <summary>
		/// A light source located under or behind the specimen.
		/// </summary>
		TransmissionIllumination = 111741,
		/// <summary>
		/// A light source located above the specimen.
		/// </summary>
		ReflectionIllumination = 111742,
		/// <summary>
		/// Illumination with two-dimensional distribution of high optical intensity that is produced by an illuminator via optical elements adapted for epifluorescence microscopy and located either below or above the specimen.
		/// </summary>
		EpifluorescenceIllumination = 111743,
		/// <summary>
		/// Illumination that produces light regions in a dark field.May be transmission or reflection.
		/// </summary>
		BrightfieldIllumination = 111744,
		/// <summary>
		/// Illumination that produces dark regions in a light field. May be transmission or reflection.
		/// </summary>
		DarkfieldIllumination = 111745,
		/// <summary>
		/// Illumination that includes all the light which is coming from directions other than vertical to the instruments optical axes.b
		/// </summary>
		ObliqueIllumination = 111746,
		/// <summary>
		/// Illumination with a specialized optical element adapted to superimpose direct and scattered beams of light, thereby creating phase differences of the two beams, thus increasing the optical contrast. Some methods achieve this with two optical elements: a phase rind on the illumination path, and a phase shifter on the objective path.
		/// </summary>
		PhaseContrastIllumination = 111747,
		/// <summary>
		/// Transmitted or reflected illumination in which light is separated into two beams using a polarizer filter and then polarized.Then combined via a second Wollaston prism after being recollimated by the objective.
		/// </summary>
		DifferentialInterferenceContrast = 111748,
		/// <summary>
		/// Also known as Evanescent Wave Illumination.Excitation light is directed through an objective lens as a collimated beam.Intense excitation of the fluorophore in the few hundred nanometers nearest the sample is achieved by creating total internal reflection (TIR) of the excitation beam at the coverslip/sample interface. Total internal reflection requires the excitation beam strike the coverslip/sample interface at its critical angle.
		/// </summary>
		TotalInternalReflectionFluorescence = 111749,
	}

	/// <summary>
	/// Receives the last sent amount while a target is being written.
	/// </summary>
	public delegate void NodeTargetProgressCallback(long lastSent);

	/// <summary>
	/// Coded values whose numbers are the codes themselves, so they must not be renumbered.
	/// </summary>
	public enum OtherDCMs
	{
		RGBRComponent = 110834,
		RGBGComponent = 110835,
		RGBBComponent = 110836,
		Center = 111010,
		ImpressionDescription = 111033,
		Pathology = 111042,
		Markerplacement = 111123,
		Opticalfiltertype = 112712,
		TopZLocationofReconstructableVolume = 113895,
		BottomZLocationofReconstructableVolume = 113896,
		Presenceofproperty = 121052,
		ProcedureDescription = 121065,
		Pathlength = 121211,
		ReferencePoint = 122611,
		Identifier = 125010,
		ImagingMeasurements = 126010
	}

	/// <summary>
	/// SNOMED codes stored as enum values; the numbers are the codes and must stay as they are.
	/// </summary>
	public enum OtherSNOMEDs
	{
		Extension = 24154002,
		Area = 42798000,
		Diameter = 81827009,
		Perimeter = 131191004,
		Length = 131193001,
		Depth = 131197000,
		Unknown = 261665006,
		Shape = 300842002
	}

	enum RelationshipTypes
	{
		Undefined,
		CONTAINS,
		HASOBSCONTEXT,
		HASACQCONTEXT,
		HASCONCEPTMOD,
		HASPROPERTIES,
		INFERREDFROM,
		SELECTEDFROM
	}
	/// <summary>
	/// Used to declare Filter, Sensor and Illumination colors in a freeform microscope or specimen.
	/// </summary>
	public enum SNOMEDMicroscopyIlluminatorAndSensorColors
	{
		/// <summary>
		/// Full optical spectrum.
		/// </summary>
		FullSpectrum = 414298005,
		/// <summary>
		/// Infrared light wavelengths adjacent to red.
		/// </summary>
		Infrared = 414497003,
		/// <summary>
		/// Red.
		/// </summary>
		Red = 371240000,
		/// <summary>
		/// Green. 
		/// </summary>
		Green = 371246006,
		/// <summary>
		/// Blue. 
		/// </summary>
		Blue = 405738005,
		/// <summary>
		/// Ultraviolet light wavelengths adjacent to blue.
		/// </summary>
		Ultraviolet = 415770004
	}

	/// <summary>
	/// SNOMED codes for presence, absence or undetermined presence of a property.
	/// </summary>
	public enum SNOMEDPresentAbsent
	{
		Present = 52101004,
		Absent = 272519000,
		PresenceUndetermined = 260245000
	}

	/// <summary>
	/// DCM codes of log note types; the numbers are the codes.
	/// </summary>
	public enum TypesofLogNotes
	{
		PhysicianNote = 121173
	}

	/// <summary>
	/// SR content item value types. ByRef marks an item that points at another item by its
	/// position and has no value type of its own.
	/// </summary>
	public enum ValueTypes
	{
		CODE,
		NUM,
		TEXT,
		CONTAINER,
		SCOORD,
		IMAGE,
		UIDREF,
		ByRef
	}
}
