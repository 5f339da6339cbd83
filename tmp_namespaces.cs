// TEMPORARY: namespaces that first-commit files import; remove once their users are settled.
namespace DradeRa.IslandExpeditions.Contracts { }
namespace Encounters { }
namespace DradeRa.Dragons { }
namespace DradeRa.Player { }
namespace DradeRa.World { }
namespace DradeRa.Story { }
namespace DradeRa.Admin { }
namespace DradeRa.Presentation { }
namespace DradeRa.Rewards { }
namespace DradeRa.Reference { }
namespace DradeRa.Fishing { }
namespace DradeRa.Biomes { }
namespace DradeRa.Characters { }
namespace DradeRa.Objectives { }
namespace DradeRa.Collection { }
namespace DradeRa.Quests { }
