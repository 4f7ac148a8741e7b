/*
 * Sends multi-factor challenge codes by e-mail and turns challenges and stored second-factor
 * methods into response shapes, with every time written as a UTC round-trip "O" string.
 */
using System.Net.Mail;
using Core.Authentication.MultiFactor;
using Core.Contracts;
using Core.Persistence.Entities;

namespace Core.Api.Controllers;

public partial class AuthController
{
    /// <summary>Mails the challenge's code through the SMTP server in settings (Smtp:Host, Smtp:Port, Smtp:From).</summary>
    private async Task<bool> DeliverAuthenticationCodeAsync(CoreMultiFactorChallengeIssueResult challenge, CancellationToken cancellationToken = default)
    {
        var host = _config["Smtp:Host"];
        // No mail is attempted without an SMTP host, a code or an address; the caller gets false,
        // the same result as a failed send.
        if (string.IsNullOrWhiteSpace(host) || challenge.Code is null || challenge.DeliveryAddress is null)
        {
            return false;
        }

        try
        {
            // The port defaults to 25 when Smtp:Port is not set.
            using var client = new SmtpClient(host, _config.GetValue("Smtp:Port", 25));
            // A malformed sender or recipient address makes MailMessage throw FormatException,
            // which the catch below turns into false.
            using var message = new MailMessage(
                _config["Smtp:From"] ?? "no-reply@localhost",
                challenge.DeliveryAddress,
                "Your verification code",
                $"Your verification code is {challenge.Code}. It expires at {challenge.ExpiresAtUtc:u}.");
            await client.SendMailAsync(message, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (exception is SmtpException or FormatException)
        {
            _logger.LogWarning(exception, "The verification code could not be delivered by e-mail.");
            return false;
        }
    }

    /// <summary>
    /// SentAtUtc is left out unless includeSentAt is true, even when the challenge carries it;
    /// absent times stay null.
    /// </summary>
    private static AuthSecondFactorChallengeResponse ToSecondFactorChallengeResponse(CoreMultiFactorChallengeIssueResult challenge, bool includeSentAt = false) => new()
    {
        Method = challenge.Method,
        DeliveryAddress = challenge.DeliveryAddress,
        ExpiresAtUtc = challenge.ExpiresAtUtc?.UtcDateTime.ToString("O"),
        SentAtUtc = includeSentAt ? challenge.SentAtUtc?.UtcDateTime.ToString("O") : null,
        RetryAfterUtc = challenge.RetryAfterUtc?.UtcDateTime.ToString("O")
    };

    private static AuthSecondFactorMethodSummary ToSecondFactorMethodSummary(SecondFactorMethodEntity method) => new()
    {
        MethodUid = method.MethodUid.ToString("D"),
        MethodType = method.MethodType,
        DisplayName = method.DisplayName,
        CreatedAtUtc = DateTime.SpecifyKind(method.CreatedAtUtc, DateTimeKind.Utc).ToString("O"),
        LastUsedAtUtc = method.LastUsedAtUtc is null ? null : DateTime.SpecifyKind(method.LastUsedAtUtc.Value, DateTimeKind.Utc).ToString("O")
    };
}
