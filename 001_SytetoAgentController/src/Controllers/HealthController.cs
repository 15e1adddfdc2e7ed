/*
 * Controller routed at "/" that declares no actions of its own.
 */
using Microsoft.AspNetCore.Mvc;

namespace Syteto.AgentController.Controllers;

[Route("/")]
public class HealthController : ControllerBase
{
}
