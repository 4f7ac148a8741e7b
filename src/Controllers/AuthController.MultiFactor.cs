using Core.Authentication.MultiFactor;
using Core.Contracts;
using Core.Persistence.Entities;

namespace Core.Api.Controllers;

public partial class AuthController
{
    private Task<bool> DeliverAuthenticationCodeAsync(CoreMultiFactorChallengeIssueResult challenge, CancellationToken cancellationToken = default)
        => throw new NotImplementedException();

    private static AuthSecondFactorChallengeResponse ToSecondFactorChallengeResponse(CoreMultiFactorChallengeIssueResult challenge, bool includeSentAt = false)
        => throw new NotImplementedException();

    private static AuthSecondFactorMethodSummary ToSecondFactorMethodSummary(SecondFactorMethodEntity method)
        => throw new NotImplementedException();
}
