/*
 * Looks up a job by id and returns it as a JobDto, but only to the user who owns it.
 */
using AutoMapper;
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.DTOs.Jobs;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Interfaces;

namespace MeldaRo.Application.Features.Jobs.Queries.GetJobStatus;

/// <summary>
/// Another user's job is reported as not found, the same as a missing one.
/// </summary>
public class GetJobStatusHandler : IRequestHandler<GetJobStatusQuery, JobDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;

    public GetJobStatusHandler(IUnitOfWork unitOfWork, IMapper mapper)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
    }

    public async Task<JobDto> Handle(GetJobStatusQuery request, CancellationToken cancellationToken)
    {
        var job = await _unitOfWork.Jobs.GetByIdAsync(request.JobId, cancellationToken);
        // Because both cases raise the same NotFoundException, a caller cannot tell whether the id
        // exists under another account.
        if (job is null || job.UserId != request.UserId)
            throw new NotFoundException(nameof(Job), request.JobId);
        return _mapper.Map<JobDto>(job);
    }
}
